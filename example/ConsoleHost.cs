using System;
using Gust;

namespace GustFront.Example
{
    /// <summary>
    /// スクリプトに命令を提供するホストの型です。
    /// スクリプトの "ConsoleHost.Print(...)" は、この型への直接の CALL にコンパイルされます。
    /// </summary>
    public class ConsoleHost : IHasCommand
    {
        /// <summary>
        /// 値をコンソールに出力します。
        /// </summary>
        public static void Print(object value)
        {
            Console.WriteLine(value);
        }
    }
}
