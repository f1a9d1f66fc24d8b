/*
 * Compiles scripts from in-memory sources through ModuleInfo.Parse and checks the generated
 * command lists, global and local names, resolved references and compile-error messages. The
 * stream callback records every path it opens, so the tests can check how often and in what order
 * files are read. Show turns each command into a short string, so most assertions compare readable
 * listings. ScriptHost implements IHasCommand, so scripts can call members on it directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gust;
using Xunit;

namespace GustFront.Tests
{
    /// <summary>
    /// "型名.メンバ名(...)" を直接の CALL にするテスト用のホストの型です。
    /// </summary>
    public class ScriptHost : IHasCommand
    {
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so myOpened starts empty in every test.
    /// </summary>
    public class ModuleInfoTests
    {
        /// <summary>
        /// ストリーム取得子が開いたパスを格納します。
        /// </summary>
        private List<string> myOpened = new List<string>();

        /// <summary>
        /// main.gust と、パスとソースの組で与えたモジュールをメモリ上からコンパイルします。
        /// </summary>
        private ModuleInfo Compile(string main, params string[] others)
        {
            // The dictionary uses the default case-sensitive comparer, so paths requested by the
            // compiler must match these keys exactly.
            Dictionary<string, string> files = new Dictionary<string, string> { { "main.gust", main } };
            // The others array holds alternating path and source strings, such as "lib.gust"
            // followed by its text. Dictionary.Add throws on a duplicate path, including a second
            // "main.gust".
            for (int i = 0; i < others.Length; i += 2)
                files.Add(others[i], others[i + 1]);
            return ModuleInfo.Parse(path =>
            {
                // The path is recorded before the lookup, so a request for an unknown path is
                // still listed before the indexer throws KeyNotFoundException.
                myOpened.Add(path);
                return new MemoryStream(Encoding.UTF8.GetBytes(files[path]));
            }, "main.gust", Encoding.UTF8);
        }

        /// <summary>
        /// コマンドを "オペコード 第 1 引数 第 2 引数" の形の文字列にします。SRC_OR は行番号だけを示します。
        /// </summary>
        private static string[] Show(ProcedureInfo proc)
        {
            // Convert.ToString turns a null argument into an empty string, and TrimEnd removes the
            // trailing spaces. A command with Argument1 0 and a null Argument2 therefore shows as
            // "LDI 0". The invariant culture keeps 1.5 from printing as "1,5".
            return proc.Lines.Select(c => c.Opcode == Opcodes.SRC_OR
                ? "SRC_OR " + ((object[])c.Argument2)[0]
                : (c.Opcode + " " + Convert.ToString(c.Argument1, CultureInfo.InvariantCulture) + " "
                    + Convert.ToString(c.Argument2, CultureInfo.InvariantCulture)).TrimEnd()).ToArray();
        }

        [Fact]
        public void AddCompilesToArgumentLoadFusedAddAndReturn()
        {
            ModuleInfo mod = Compile("Procedure Add(a, b)\n    Return a + b\nEnd Procedure");

            // Skip(1) drops the leading SRC_OR. The right operand b becomes the fused ADD_A 1
            // instead of a separate load.
            Assert.Equal(new[] { "LDA 0", "ADD_A 1", "RET 1" }, Show(mod.GetProcedure("Add")).Skip(1).Take(3));
        }

        [Fact]
        public void StatementsLoadStoreAndFuseLocalsArgumentsAndGlobals()
        {
            ModuleInfo mod = Compile(
                "Dim g\n" +
                "Procedure P(a)\n" +
                "    Dim x = 1 + 2 * 3\n" +
                "    x += a\n" +
                "    g <<= x\n" +
                "    a = x - g\n" +
                "    P(a)\n" +
                "    Return\n" +
                "End Procedure");

            // In "1 + 2 * 3", the literal 3 fuses into MUL_I, but ADD has a computed right operand
            // and stays unfused. The call statement's result is discarded by POP. The explicit
            // Return and the end of the procedure each push a null immediate before RET 1.
            Assert.Equal(new[]
            {
                "SRC_OR 3", "LDI 0 1", "LDI 0 2", "MUL_I 0 3", "ADD 0", "STL 0",
                "SRC_OR 4", "LDL 0", "ADD_A 0", "STL 0",
                "SRC_OR 5", "LDG 0", "SAL_L 0", "STG 0",
                "SRC_OR 6", "LDL 0", "SUB_G 0", "STA 0",
                "SRC_OR 7", "LDA 0", "CALL 1 P", "POP 0",
                "SRC_OR 8", "LDI 0", "RET 1",
                "SRC_OR 9", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
            Assert.Equal(new[] { "x" }, mod.GetProcedure("P").GetLocalDataNames());
        }

        [Fact]
        public void LiteralsBecomeImmediatesOfTheirTypes()
        {
            ModuleInfo mod = Compile(
                "Procedure P\n" +
                "    Return {5L, 0x10S, 7I, 200B, 0xFF, -4, -0x1, 1.5, 2.5F, 3.5D, 25E-1, 1R, \"a\"\"b\", " +
                "True, False, Nothing, Infinity, -Infinity, NaN}\n" +
                "End Procedure");

            // The listing shows list elements pushed last to first. After Reverse, the procedure's
            // final LDI (the null pushed by the closing return) comes first and Skip(1) drops it,
            // which leaves the literals in source order.
            object[] values = mod.GetProcedure("P").Lines
                .Where(c => c.Opcode == Opcodes.LDI).Select(c => c.Argument2).Reverse().Skip(1).ToArray();
            // The suffixes select the types: S gives short, B gives byte, D gives decimal, and R
            // and the exponent form give double.
            Assert.Equal(new object[]
            {
                5L, (short)16, 7, (byte)200, 255, -4, -1, 1.5, 2.5F, 3.5M, 2.5, 1.0, "a\"b",
                true, false, null, double.PositiveInfinity, double.NegativeInfinity, double.NaN,
            }, values);
        }

        [Fact]
        public void IfElseIfElseAndOneLineIfJumpToTheirBranches()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a)\n" +
                "    If a = 1 Then\n" +
                "        a = 2\n" +
                "    ElseIf a = 2 Then\n" +
                "        a = 3\n" +
                "    Else\n" +
                "        a = 4\n" +
                "    End If\n" +
                "    If a Then Return Else a = 5\n" +
                "End Procedure");

            // Jump arguments are indexes into Lines. JZ 9 lands on the ElseIf's condition just
            // after JMP 21, and JMP 21 lands on SRC_OR 9, past the whole block. In the one-line
            // If, JZ 27 skips the return and JMP 29 skips the Else part.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "EQ_I 0 1", "JZ 9",
                "SRC_OR 3", "LDI 0 2", "STA 0",
                "SRC_OR 4", "JMP 21", "LDA 0", "EQ_I 0 2", "JZ 17",
                "SRC_OR 5", "LDI 0 3", "STA 0",
                "SRC_OR 6", "JMP 21",
                "SRC_OR 7", "LDI 0 4", "STA 0",
                "SRC_OR 8",
                "SRC_OR 9", "LDA 0", "JZ 27", "LDI 0", "RET 1", "JMP 29", "LDI 0 5", "STA 0",
                "SRC_OR 10", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Fact]
        public void DoLoopsExitAndContinueJumpToTheirLabels()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a)\n" +
                "    Do While a < 10\n" +
                "        If a = 5 Then Exit Do\n" +
                "        If a = 3 Then Continue Do\n" +
                "        a += 1\n" +
                "    Loop\n" +
                "    Do\n" +
                "        If a = 0 Then Continue Do\n" +
                "        If a = 1 Then Exit Do\n" +
                "        a -= 1\n" +
                "    Loop While a > 0\n" +
                "End Procedure");

            // In the pre-test loop, Continue Do jumps back to the condition at index 1 and Exit Do
            // jumps to 20, past the back jump. In the post-test loop, Continue Do jumps to the
            // condition at 36, JNZ 21 re-enters the body, and Exit Do lands at 39.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "LT_I 0 10", "JZ 20",
                "SRC_OR 3", "LDA 0", "EQ_I 0 5", "JZ 9", "JMP 20",
                "SRC_OR 4", "LDA 0", "EQ_I 0 3", "JZ 14", "JMP 1",
                "SRC_OR 5", "LDA 0", "ADD_I 0 1", "STA 0",
                "SRC_OR 6", "JMP 1",
                "SRC_OR 7",
                "SRC_OR 8", "LDA 0", "EQ_I 0 0", "JZ 26", "JMP 36",
                "SRC_OR 9", "LDA 0", "EQ_I 0 1", "JZ 31", "JMP 39",
                "SRC_OR 10", "LDA 0", "SUB_I 0 1", "STA 0",
                "SRC_OR 11", "LDA 0", "GT_I 0 0", "JNZ 21",
                "SRC_OR 12", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Fact]
        public void ForLoopsCountUpAndDownThroughHiddenLimitAndStep()
        {
            ModuleInfo mod = Compile(
                "Procedure P(n)\n" +
                "    For i = 1 To n\n" +
                "        If i = 2 Then Continue For\n" +
                "        If i = 4 Then Exit For\n" +
                "    Next\n" +
                "    For j = 10 To (n) Step -2\n" +
                "    Next\n" +
                "End Procedure");

            // The limit and step go into hidden locals 1 and 2 before the counter gets its start
            // value, and Continue For jumps to the increment at 21. With a step of -2, the counter
            // and the limit are XORed with step >> 31, which is -1, so LE reverses its sense. For
            // j = 10 and n = 4, -11 <= -5 keeps looping; for j = 2, -3 <= -5 ends the loop.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "STL 1", "LDI 0 1", "STL 2", "LDI 0 1", "STL 0",
                "LDL 0", "LE_L 1", "JZ 25",
                "SRC_OR 3", "LDL 0", "EQ_I 0 2", "JZ 15", "JMP 21",
                "SRC_OR 4", "LDL 0", "EQ_I 0 4", "JZ 20", "JMP 25",
                "SRC_OR 5", "LDL 0", "ADD_L 2", "STL 0", "JMP 7",
                "SRC_OR 6", "LDA 0", "STL 4", "LDI 0 2", "NEG 0", "STL 5", "LDI 0 10", "STL 3",
                "LDL 5", "SAR_I 0 31", "LDL 3", "XOR 0", "LDL 5", "SAR_I 0 31", "LDL 4", "XOR 0", "LE 0", "JZ 48",
                "SRC_OR 7", "LDL 3", "ADD_L 5", "STL 3", "JMP 33",
                "SRC_OR 8", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
            // Each For loop adds its own hidden @F1 and @F2, so these names repeat without a
            // duplicate-declaration error.
            Assert.Equal(new[] { "i", "@F1", "@F2", "j", "@F1", "@F2" }, mod.GetProcedure("P").GetLocalDataNames());
        }

        [Fact]
        public void GoToJumpsToItsLabel()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a)\n" +
                "top:\n" +
                "    a += 1\n" +
                "    If a < 3 Then GoTo TOP\n" +
                "End Procedure");

            // The label line emits only SRC_OR 2. GoTo TOP matches "top:" regardless of case and
            // jumps to index 1, the next line's marker.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "SRC_OR 3", "LDA 0", "ADD_I 0 1", "STA 0",
                "SRC_OR 4", "LDA 0", "LT_I 0 3", "JZ 10", "JMP 1",
                "SRC_OR 5", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Fact]
        public void AndAlsoAndOrElseJumpPastTheirRightOperands()
        {
            ModuleInfo mod = Compile("Procedure P(a, b)\n    Return a AndAlso b OrElse a\nEnd Procedure");

            // A zero left operand of AndAlso yields the immediate 0; otherwise b is evaluated. A
            // nonzero result then makes OrElse yield -1 and skip its right operand; otherwise a is
            // evaluated.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "JNZ 5", "LDI 0 0", "JMP 6", "LDA 1",
                "JZ 9", "LDI 0 -1", "JMP 10", "LDA 0", "RET 1",
                "SRC_OR 3", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Fact]
        public void GroupingParenthesesEmitNothingAndCallNothing()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a, b, obj)\n    a = (a + b)\n    obj.Size = (a * 2)\n    Return Max((a), b)\nEnd Procedure\n" +
                "Procedure Max(x, y)\nEnd Procedure");

            // Take(16) ends at Max's RET. Call arguments are pushed last to first, so Max((a), b)
            // loads b before a. The member assignment pushes the value, the name and the object
            // before CALL 3 SetMember.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "ADD_A 1", "STA 0",
                "SRC_OR 3", "LDA 0", "MUL_I 0 2", "LDI 0 Size", "LDA 2", "CALL 3 SetMember", "POP 0",
                "SRC_OR 4", "LDA 1", "LDA 0", "CALL 2 Max", "RET 1",
            }, Show(mod.GetProcedure("P")).Take(16));
        }

        [Fact]
        public void AnOperatorThatAJumpLandsOnIsNotFusedWithItsLoad()
        {
            ModuleInfo mod = Compile("Procedure P(a, b)\n    Return 1 + (a AndAlso b)\nEnd Procedure");

            // LDA 1 at index 6 is the JNZ target, so ADD stays separate instead of fusing as ADD_A
            // 1.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDI 0 1", "LDA 0", "JNZ 6", "LDI 0 0", "JMP 7", "LDA 1", "ADD 0", "RET 1",
            }, Show(mod.GetProcedure("P")).Take(9));
        }

        [Fact]
        public void ModuleDimDeclaresGlobalsAndFillsTheInitializer()
        {
            ModuleInfo mod = Compile("Dim a\nDim b = a + 1");

            Assert.Equal(new[] { "a", "b" }, mod.GetGlobalVariableNames());
            // The global initializer ends with RET 0, whereas procedures end with RET 1.
            Assert.Equal(new[] { "LDG 0", "ADD_I 0 1", "STG 1", "LDI 0", "RET 0" }, Show(mod.GetGlobalInitializer()));
        }

        [Fact]
        public void ConstantMembersAreReplacedByTheirValues()
        {
            ModuleInfo mod = Compile(
                "Constant Color\n    Red = 1\n    Name = \"x\"\nEnd Constant\n" +
                "Procedure P\n    Return Color.Red + color.NAME\nEnd Procedure");

            // "color.NAME" resolves to the member Name even though its case differs.
            Assert.Equal(new[] { "LDI 0 1", "ADD_I 0 x", "RET 1" }, Show(mod.GetProcedure("P")).Skip(1).Take(3));
        }

        [Fact]
        public void ImportSubstitutesAliasesAndResolvesTypesInItsNamespaces()
        {
            ModuleInfo mod = Compile(
                "Import\n    Limit = Target\n    System\nEnd Import\n" +
                "Procedure P\n    Return Math.Max(1, Limit)\nEnd Procedure");

            // The alias Limit becomes the immediate "Target". Math is found through the imported
            // System namespace and stored as a Type in Argument2 of the fifth command.
            Assert.Equal(new[] { "LDI 0 Target", "LDI 0 1", "LDI 0 Max", "LDI 0 System.Math", "CALL 4 GetMember" },
                Show(mod.GetProcedure("P")).Skip(1).Take(5));
            Assert.Equal(typeof(Math), mod.GetProcedure("P").Lines[4].Argument2);
            Assert.True(mod.HasImported("target"));
            Assert.False(mod.HasImported("Limit"));
        }

        [Fact]
        public void ReferencedModulesAreReadOnceAndLendTheirProceduresAndConstants()
        {
            ModuleInfo mod = Compile(
                "Reference\n    lib.gust\n    Other = other.gust\nEnd Reference\n" +
                "Procedure P\n    Return {Other.Helper2, Limits.Max, Helper}\nEnd Procedure",
                "lib.gust", "Constant Limits\n    Max = 9\nEnd Constant\nProcedure Helper\nEnd Procedure",
                "other.gust", "Reference\n    L = lib.gust\nEnd Reference\nProcedure Helper2\n    Return L.Helper\nEnd Procedure");

            // lib.gust is referenced by both main.gust and other.gust but is opened only once.
            Assert.Equal(new[] { "main.gust", "lib.gust", "other.gust" }, myOpened);
            Assert.Equal(new[]
            {
                "SRC_OR 6", "LDI 0 Helper", "CALL 1 GetProcedure", "LDI 0 9",
                "LDI 0 Other.Helper2", "CALL 1 GetProcedure", "CALL 3 CreateList", "RET 1",
            }, Show(mod.GetProcedure("P")).Take(8));
            ModuleInfo other = mod.ModRootNs["Other"];
            // Assert.Same shows that the alias L in other.gust and main's first reference are one
            // ModuleInfo instance.
            Assert.Same(mod.GetReferences()[0], other.ModRootNs["L"]);
            Assert.Equal(new[] { "LDI 0 L.Helper", "CALL 1 GetProcedure" }, Show(other.GetProcedure("Helper2")).Skip(1).Take(2));
        }

        [Fact]
        public void MembersIndexesListsAndHostCallsBecomeCalls()
        {
            ModuleInfo mod = Compile(
                "Procedure P(o)\n" +
                "    o.Name = o.Size(1)\n" +
                "    o.Count += 1\n" +
                "    Return {o[0], [key], GustFront.Tests.ScriptHost.Run(2)}\n" +
                "End Procedure");

            // o.Count += 1 reads through CALL 2 GetMember, adds 1, and writes back through
            // SetMember. o[0] becomes GetMember with the name "Default", and [key] becomes
            // GetElement.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDI 0 1", "LDI 0 Size", "LDA 0", "CALL 3 GetMember",
                "LDI 0 Name", "LDA 0", "CALL 3 SetMember", "POP 0",
                "SRC_OR 3", "LDI 0 Count", "LDA 0", "CALL 2 GetMember", "ADD_I 0 1",
                "LDI 0 Count", "LDA 0", "CALL 3 SetMember", "POP 0",
                "SRC_OR 4", "LDI 0 2", "CALL 1 GustFront.Tests.GustFront.Tests.ScriptHost.Run",
                "LDI 0 key", "CALL 1 GetElement", "LDI 0 0", "LDI 0 Default", "LDA 0", "CALL 3 GetMember",
                "CALL 3 CreateList", "RET 1",
            }, Show(mod.GetProcedure("P")).Take(29));
        }

        [Fact]
        public void ProcedureUsedAsValueIsFetchedAndLaterJumpsMoveWithIt()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a)\n    If a Then Return Q\nEnd Procedure\nProcedure Q\nEnd Procedure");

            // Using Q as a value emits two commands, and JZ 6 points past both of them to the next
            // line's SRC_OR.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "LDA 0", "JZ 6", "LDI 0 Q", "CALL 1 GetProcedure", "RET 1",
                "SRC_OR 3", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Fact]
        public void CommentsAreSkippedAndContinuedLinesJoin()
        {
            ModuleInfo mod = Compile(
                "Procedure P(a) ' comment\n" +
                "    ' a whole line\n" +
                "    Return a + _\n" +
                "        \"it's\" ' trailing\n" +
                "End Procedure");

            // The comment-only line still gets SRC_OR 3, and the continued line adds no marker of
            // its own. The apostrophe inside "it's" does not start a comment.
            Assert.Equal(new[]
            {
                "SRC_OR 2", "SRC_OR 3", "LDA 0", "ADD_I 0 it's", "RET 1", "SRC_OR 5", "LDI 0", "RET 1",
            }, Show(mod.GetProcedure("P")));
        }

        [Theory]
        [InlineData("Procedure P\n    Return \"abc\nEnd Procedure", 2, "文字列が閉じていません。")]
        [InlineData("Procedure P\n    Return (1]\nEnd Procedure", 2, "'[ ]' が一致しません。")]
        [InlineData("Procedure P\n    Return foo\nEnd Procedure", 3, "識別子 foo は不明です。")]
        [InlineData("Procedure P\nEnd Procedure\nProcedure p\nEnd Procedure", 3, "プロシージャ p は既に存在しています。")]
        [InlineData("Procedure P\n    Return 1", 2, "ブロックが閉じていません。")]
        [InlineData("Dim x = 0xZZ", 1, "不正な形式の 16 進数です。")]
        [InlineData("Procedure P\n    Dim x\n    Dim X\nEnd Procedure", 3, "ローカル変数 X は既に宣言されています。")]
        [InlineData("Procedure P\n    GoTo nowhere\nEnd Procedure", 3, "")]
        [InlineData("Procedure P\n    x = 2\nEnd Procedure", 2, "変数以外への代入はできません。")]
        public void CompileErrorsNameTheFileAndLine(string source, int line, string message)
        {
            GustFrontException e = Assert.Throws<GustFrontException>(() => Compile(source));

            Assert.Contains("詳細:" + message, e.Message);
            Assert.Contains("ファイル:main.gust", e.Message);
            Assert.Contains("行:" + line + Environment.NewLine, e.Message);
        }

        [Fact]
        public void GetProcedureOfAMissingNameThrows()
        {
            // An empty source compiles without error; only the lookup of a missing procedure
            // throws.
            Assert.Throws<GustFrontException>(() => Compile("").GetProcedure("Missing"));
        }
    }
}
