namespace Gust
{
    /// <summary>
    /// ホストの型が実装すると、スクリプトの "型名.メンバ名(...)" が直接の CALL にコンパイルされます。
    /// </summary>
    public interface IHasCommand
    {
    }
}
