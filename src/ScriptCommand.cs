namespace GustFront
{
    /// <summary>
    /// スタック マシンのスクリプト コマンドを表します。
    /// </summary>
    internal class ScriptCommand
    {
        /// <summary>
        /// オペコードを格納します。
        /// </summary>
        private Opcodes myOpcode;

        /// <summary>
        /// NOP コマンドを作成します。
        /// </summary>
        public ScriptCommand()
        {
        }

        /// <summary>
        /// 引数なしのコマンドを作成します。
        /// </summary>
        /// <param name="opcode">オペコード。</param>
        public ScriptCommand(Opcodes opcode)
        {
            myOpcode = opcode;
        }

        /// <summary>
        /// 第 1 引数を持つコマンドを作成します。
        /// </summary>
        /// <param name="opcode">オペコード。</param>
        /// <param name="argument1">第 1 引数。</param>
        public ScriptCommand(Opcodes opcode, object argument1)
        {
            myOpcode = opcode;
            Argument1 = argument1;
        }

        /// <summary>
        /// 第 1 引数と第 2 引数を持つコマンドを作成します。
        /// </summary>
        /// <param name="opcode">オペコード。</param>
        /// <param name="argument1">第 1 引数。</param>
        /// <param name="argument2">第 2 引数。</param>
        public ScriptCommand(Opcodes opcode, object argument1, object argument2)
        {
            myOpcode = opcode;
            Argument1 = argument1;
            Argument2 = argument2;
        }

        /// <summary>
        /// オペコードを取得します。
        /// </summary>
        public Opcodes Opcode
        {
            get { return myOpcode; }
        }

        /// <summary>
        /// 第 1 引数を取得または設定します。
        /// </summary>
        public object Argument1 { get; set; }

        /// <summary>
        /// 第 2 引数を取得または設定します。
        /// </summary>
        public object Argument2 { get; set; }
    }
}
