/*
 * Compiles the script named by the first command-line argument and prints its global variable
 * names, its global initializer and each procedure's command listing. Referenced modules are
 * opened by a callback that takes a name from the compiler and resolves it against the main
 * script's folder. A GustFrontException ends the run with its message on standard error and exit
 * code 1; otherwise the exit code is 0.
 */
using System;
using System.IO;
using System.Text;

namespace GustFront.Example
{
    /// <summary>
    /// スクリプト ファイルをコンパイルして、コンパイルされたモジュールを表示します。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 第 1 引数のスクリプトをコンパイルします。参照されるモジュールはスクリプトのフォルダから開きます。
        /// </summary>
        private static int Main(string[] args)
        {
            string path = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(path);
            ModuleInfo module;
            try
            {
                // Path.Combine returns the name unchanged when it is already rooted, so absolute
                // reference paths bypass the folder.
                module = ModuleInfo.Parse(
                    name => File.OpenRead(Path.Combine(folder, name)), path, Encoding.UTF8);
            }
            catch (GustFrontException e)
            {
                // Only compile errors are caught here; any other exception, including an I/O
                // failure inside the callback, propagates out of Main.
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine("Globals: " + string.Join(", ", module.GetGlobalVariableNames()));
            PrintProcedure(module.GetGlobalInitializer());
            foreach (ProcedureInfo proc in module.GetProcedures().Values)
                PrintProcedure(proc);
            return 0;
        }

        /// <summary>
        /// プロシージャの名前、引数名、ローカル変数名とコマンド列を表示します。
        /// </summary>
        private static void PrintProcedure(ProcedureInfo proc)
        {
            Console.WriteLine();
            Console.WriteLine("Procedure {0}({1})", proc.Name, string.Join(", ", proc.GetArgumentNames()));
            Console.WriteLine("  Locals: " + string.Join(", ", proc.GetLocalDataNames()));
            for (int i = 0; i < proc.Lines.Count; i++)
            {
                ScriptCommand command = proc.Lines[i];
                // The index is right-aligned in 3 columns and the opcode left-aligned in 7; for
                // example, index 5 with LDA and arguments 0 and null prints "    5 LDA     0
                // null".
                Console.WriteLine("  {0,3} {1,-7} {2} {3}", i, command.Opcode,
                    Format(command.Argument1), Format(command.Argument2));
            }
        }

        /// <summary>
        /// 引数の値を表示用の文字列にします。
        /// </summary>
        private static string Format(object value)
        {
            // Null is matched first, so the default branch never calls ToString on null. Arrays
            // recurse through Format, so {1, "a"} prints as [1, "a"] and nested arrays are
            // bracketed at each level.
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text + "\"";
                case Type type:
                    return type.FullName;
                case object[] items:
                    return "[" + string.Join(", ", Array.ConvertAll(items, Format)) + "]";
                default:
                    return value.ToString();
            }
        }
    }
}
