/*
 * Parses script source into a ModuleInfo holding the module's procedures, global variables and
 * their initializer, constant groups, import aliases, using namespaces and referenced modules.
 * Parse opens the source through a caller-supplied stream getter and runs ParseImpl. ParseImpl
 * tokenizes each line itself, encoding string and numeric literals as hex tokens that begin with
 * '0'. It then stores the line in the open top-level block or hands procedure-body lines to
 * ProcedureInfo. A Reference block parses other modules recursively through the same getter and
 * copies their constant groups in. ExpandAlias rewrites a statement's tokens using the constants,
 * aliases and using namespaces gathered so far, and exceptions raised inside ParseImpl come back
 * as a GustFrontException naming the file and line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace GustFront
{

    /// <summary>
    /// モジュールファイルのメタデータを表します。
    /// </summary>
    public class ModuleInfo
    {
        /// <summary>
        /// メインプロシージャの名前を表します。
        /// </summary>
        internal const string MainRoutine = "Main";

        /// <summary>
        /// ブロック経路を表します。
        /// </summary>
        internal enum BlockMode
        {
            /// <summary>
            /// Reference, Constant and Import open top-level blocks whose inner lines ParseImpl
            /// stores as data; the values from Procedure on mark blocks whose lines go to
            /// ProcedureInfo.ParseStatement.
            /// </summary>
            Reference, Constant, Import,
            /// <summary>
            /// Of these, only Procedure is pushed in this file; an If is closed here by marking its
            /// pending labels, while DoWhile, Do and For cannot be closed by End.
            /// </summary>
            Procedure, If, DoWhile, Do, For,
        }

        /// <summary>
        /// オペレータとして用いられる文字配列を表します。
        /// </summary>
        static char[] symbolic_chars = new char[]
        {
            '+', '-', '*', '/', '%', '=', '<', '>', '(', ')', '[', ']', '{', '}', ',', '.'
        };

        /// <summary>
        /// ファイルの絶対パスを表します。
        /// </summary>
        private string myFilePath;

        /// <summary>
        /// グローバル変数のイニシャライザを表します。
        /// </summary>
        private ProcedureInfo myGlobalInitializer;


        /// <summary>
        /// 定数の連想配列を表します。
        /// [定数名 : [メンバ名 : 値]] という形式の 2 連想配列になっています。
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> myConstants
            = CollectionUtil.CreateCaseInsensitiveDictionary<Dictionary<string, string>>();

        /// <summary>
        /// 別名の連想配列を表します。
        /// [別名 : トークン] という形式になっています。
        /// </summary>
        private Dictionary<string, string[]> myImports =
            CollectionUtil.CreateCaseInsensitiveDictionary<string[]>();

        /// <summary>
        /// using に指定されているネームスペースを表します。
        /// </summary>
        private List<string> myUsingNamespaces = new List<string>();


        /// <summary>
        /// 参照するモジュールを表します。
        /// </summary>
        private List<ModuleInfo> myRefMods = new List<ModuleInfo>();

        /// <summary>
        /// モジュール名をキーとした参照モジュールの辞書を表します。
        /// </summary>
        private Dictionary<string, ModuleInfo> myModRootNs = new Dictionary<string, ModuleInfo>();

        /// <summary>
        /// プロシージャの連想配列を表します。
        /// [プロシージャ名 : プロシージャ] という形式になっています。
        /// </summary>
        private Dictionary<string, ProcedureInfo> myProcedures =
            CollectionUtil.CreateCaseInsensitiveDictionary<ProcedureInfo>();

        /// <summary>
        /// グローバル変数の名前を表します。
        /// </summary>
        private List<string> myGlobalVariables = new List<string>();

        /// <summary>
        /// アプリケーションドメインの定義済みアセンブリを表します。
        /// </summary>
        private Assembly[] myAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Instances are built only through Parse, which also sets the source name, the global
        /// initializer and the inherited reference list before parsing starts.
        /// </summary>
        private ModuleInfo()
        {
        }

        /// <summary>
        /// ファイルパスを取得または設定します。
        /// </summary>
        internal string FilePath
        {
            
            // Holds the source name exactly as passed to Parse; Reference lines compare it
            // case-insensitively to decide whether a module is already loaded.
            get { return myFilePath; }
            set { myFilePath = value; }
        }

        /// <summary>
        /// using に指定されているネームスペースの列を取得します。
        /// </summary>
        internal IEnumerable<string> UsingNamespaces
        {
            // Returns the live list filled by Import lines without '='; each entry is that line's
            // tokens joined without spaces, for example System.Text.
            get { return myUsingNamespaces; }
        }

        /// <summary>
        /// モジュール名をキーとした参照モジュールの辞書を取得します。
        /// </summary>
        internal IDictionary<string, ModuleInfo> ModRootNs
        {
            // Keys are the names left of '=' in Reference lines; unlike the other tables this
            // dictionary uses the default comparer, so keys are case-sensitive and a repeated name
            // makes Add throw.
            get { return myModRootNs; }
        }

        /// <summary>
        /// 指定した文字列と等しいトークンをインポートしているかどうかを判定します。
        /// </summary>
        /// <param name="name">判定を行う文字列。</param>
        /// <returns>
        /// 指定した文字列と等しいトークンをインポートしていれば、true。
        /// それ以外の場合、false。
        /// </returns>
        internal bool HasImported(string name)
        {
            // Looks through the replacement token arrays, not the alias names: a name counts as
            // imported when it appears, ignoring case, in any alias's expansion.
            foreach (string[] tokens in myImports.Values)
            {
                if (Util.CaseInsensitiveContains(tokens, name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// グローバル変数の名前の配列を取得します。
        /// </summary>
        /// <returns>グローバル変数の名前の配列。</returns>
        internal string[] GetGlobalVariableNames()
        {
            // ToArray hands out a copy in declaration order, so callers cannot change the module's
            // list of globals through it.
            return myGlobalVariables.ToArray();
        }

        /// <summary>
        /// グローバル変数の数を取得します。
        /// </summary>
        /// <returns>グローバル変数の数。</returns>
        internal int GetGlobalVariableCount()
        {
            return myGlobalVariables.Count;
        }

        /// <summary>
        /// グローバル変数のイニシャライザを取得します。
        /// </summary>
        /// <returns>グローバル変数のイニシャライザ。</returns>
        internal ProcedureInfo GetGlobalInitializer()
        {
            // This is the procedure named !init that collects the code of every Dim initializer in
            // source order; it is closed with LDI null and RET 0 after the whole file is parsed.
            return myGlobalInitializer;
        }

        /// <summary>
        /// 指定した名前のプロシージャを持っているかどうかを判定します。
        /// </summary>
        /// <param name="routineName">判定を行うプロシージャの名前。</param>
        /// <returns>
        /// 指定した名前のプロシージャを持っていれば、true。
        /// それ以外の場合、false。
        /// </returns>
        internal bool HasProcedure(string routineName)
        {
            // Names are compared ignoring case, because myProcedures is a case-insensitive
            // dictionary.
            return myProcedures.ContainsKey(routineName);
        }

        /// <summary>
        /// 指定した名前のプロシージャを取得します。
        /// </summary>
        /// <param name="routineName">取得するプロシージャの名前。</param>
        /// <returns>指定した名前のプロシージャ。</returns>
        /// <exception cref="GustFrontException">
        /// 指定した名前のプロシージャがない。
        /// </exception>
        internal ProcedureInfo GetProcedure(string routineName)
        {
            ProcedureInfo proc = null;
            // Lookup ignores case; a missing name raises GustFrontException naming the procedure
            // instead of returning null.
            if (myProcedures.TryGetValue(routineName, out proc))
                return proc;
            throw new GustFrontException(
                string.Format("プロシージャ {0} が見つかりませんでした。", routineName));
        }

        /// <summary>
        /// このモジュールに宣言されているすべてのプロシージャを取得します。
        /// </summary>
        /// <returns>
        /// 列挙子がプロシージャの情報を保持した列挙可能なオブジェクトの列。
        /// </returns>
        internal IDictionary<string, ProcedureInfo> GetProcedures()
        {
            // Returns the live dictionary itself, not a copy, so changes made through it affect
            // this module's procedure table.
            return myProcedures;
        }

        /// <summary>
        /// コマンド列から、指定されたキーワードで指定したインデックスを取得します。
        /// </summary>
        /// <param name="tokens">コマンド列。</param>
        /// <param name="keywords">キーワードの配列。</param>
        /// <returns>
        /// コマンド列の中にキーワードが見つかったかどうか。
        /// 見つかったインデックスは、
        /// <paramref name="keywords"/>
        /// で指定したインデックスの位置に格納されます。
        /// それ以外の位置には、
        /// -1
        /// が格納されます。
        /// </returns>
        /// <exception cref="GustFrontException">
        /// 検索を行った範囲内に、
        /// 指定したキーワードが複数見つかった場合、
        /// もしくはキーワードの順番に誤りがあった場合。
        /// </exception>
        internal static int[] GetIndexes(List<string> tokens, params string[] keywords)
        {
            // Each result slot matches the keyword at the same position and stays -1 when that
            // keyword is absent. For tokens For i = 1 To 10 Step 2 with keywords To and Step, the
            // result is [4, 6]; with only To present it is [4, -1].
            int[] indexes = new int[keywords.Length];

            // -1 で初期化
            for (int i = 0; i < indexes.Length; i++)
                indexes[i] = -1;

            for (int keywordNo = 0; keywordNo < keywords.Length; keywordNo++)
            {
                for (int tokenNo = 0; tokenNo < tokens.Count; tokenNo++)
                {
                    if (Util.CaseInsensitiveEquals(tokens[tokenNo], keywords[keywordNo]))
                    {
                        // A keyword that occurs twice in the tokens is a syntax error rather than
                        // taking the first hit.
                        if (indexes[keywordNo] == -1)
                            indexes[keywordNo] = tokenNo;
                        else
                            throw new GustFrontException("構文エラー");
                    }
                }
            }

            // 重複と順序のチェック
            int prev = -1;
            // Found indexes must rise strictly in keyword order, with absent keywords skipped. So
            // Step written before To fails here, as does the same word passed as two keywords,
            // since both get the same index.
            foreach (int index in indexes)
            {
                if (index != -1)
                {
                    if (prev < index)
                        prev = index;
                    else
                        throw new GustFrontException("構文エラー");
                }
            }

            return indexes;
        }

        #region トークンの差し替え
        /// <summary>
        /// ソースから数値を読み込みます。
        /// </summary>
        /// <param name="line">対象となる行。</param>
        /// <param name="start">開始インデックス。</param>
        /// <param name="tokens">読み込んだトークンの格納先。</param>
        /// <returns>終了インデックス。</returns>
        private static int EncodeNumeric(string line, int start, List<string> tokens)
        {
            // 直前が "-" であれば、単項マイナスがあるかどうか調べる
            // 単項マイナスがあるなら、フラグを ON にする
            bool hasNegative = false;
            // A '-' just before the literal is folded into it when it is unary: when it is the
            // only token so far, or follows '(', ',' or an operator. In a - 5 the token before '-'
            // is an operand, so the minus stays a binary operator.
            if (tokens.Count >= 1 && tokens[tokens.Count - 1] == "-")
            {
                if (tokens.Count >= 2)
                {
                    // 単項演算子の有無を判定
                    string prev = tokens[tokens.Count - 2];
                    hasNegative = prev == "(" || prev == "," || ProcedureInfo.IsOperator(prev);
                }
                else
                    hasNegative = true;
            }

            // 16 進数 or 数値？
            char curr = char.ToUpperInvariant(line[start]);
            // next is '\0' at the end of the line; IsSeparator treats '\0' as a separator, so a
            // suffix in the last column still ends the literal.
            char next = start < line.Length - 1 ? char.ToUpperInvariant(line[start + 1]) : '\0';

            // suffix stays '\0' unless an integer letter L, I, S or B or a real letter R, F or D
            // ends the literal; it becomes the type letter of the token.
            char suffix = '\0';
            // Both characters were upper-cased, so hex literals may start with 0x or 0X.
            if (curr == '0' && next == 'X')
            {
                // 16 進数
                int strEnd = -1;
                // strEnd is the index of the last character belonging to the literal, which is the
                // suffix letter when there is one. It is reset to -1 whenever the text cannot be a
                // valid literal, and reaching the line's end leaves it on the last digit.
                for (int i = start + 2; i < line.Length; i++)
                {
                    curr = char.ToUpperInvariant(line[i]);
                    next = i < line.Length - 1 ? char.ToUpperInvariant(line[i + 1]) : '\0';

                    if ('0' <= curr && curr <= '9' || 'A' <= curr && curr <= 'F')
                        strEnd = i;
                    else if (curr == 'L' || curr == 'I' || curr == 'S' || curr == 'B')
                    {
                        // A suffix ends the literal only when a separator other than '.' follows,
                        // so 0x10L. and 0x10Lx are both rejected.
                        if (next != '.' && IsSeparator(next))
                            strEnd = i;
                        else
                            strEnd = -1;
                        suffix = curr;
                        break;
                    }
                    else if (curr != '.' && IsSeparator(curr))
                        break;
                    else
                    {
                        // Any other character, '.' included, makes the literal malformed, so
                        // member access directly on a hex literal is not accepted.
                        strEnd = -1;
                        break;
                    }
                }
                // For 0x1FL starting at 0, strEnd is 4 (the L) and the digit count is 4 - 0 - 2 =
                // 2, giving 1F. For plain 0x1F, strEnd is 3 and 3 - 0 - 1 = 2 as well. A value
                // needing more than 64 bits makes ulong.Parse throw.
                if (strEnd != -1)
                {
                    // 可能な範囲でさまざまな数値型に解釈された
                    ulong value = ulong.Parse(line.Substring(
                        start + 2, strEnd - start - (suffix != '\0' ? 2 : 1)),
                         System.Globalization.NumberStyles.HexNumber | System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture);

                    // Negation is two's complement on the ulong, so 5 becomes 0xFFFFFFFFFFFFFFFB,
                    // the bit pattern of -5 as a long. The unary '-' token is then dropped because
                    // the literal carries the sign; a zero value keeps its '-' token.
                    if (hasNegative && value != 0)
                    {
                        // ないと思うけど INT64.MinValue を処理できるようにしておく
                        value = ~value + 1;
                        tokens.RemoveAt(tokens.Count - 1);
                    }

                    byte[] bytes = BitConverter.GetBytes(value);
                    StringBuilder tok =
                        new StringBuilder(16);
                    tok.Append(new char[] { '0', suffix == '\0' ? 'I' : suffix });
                    for (int i = 0; i < bytes.Length; i++)
                        tok.Append(bytes[i].ToString("X2"));

                    tokens.Add(tok.ToString());

                    // Returning the last consumed index lets the caller's loop increment step just
                    // past the literal.
                    return strEnd;
                }
                else
                    throw new GustFrontException("不正な形式の 16 進数です。");
            }
            else
            {
                // 通常の 10 進数
                bool hasPoint = false;
                bool hasExponential = false;
                // strEnd of -1 means a digit is required next: at the start, right after the
                // decimal point, and right after E with its optional sign.
                int strEnd = -1;
                for (int i = start; i < line.Length; i++)
                {
                    curr = char.ToUpperInvariant(line[i]);
                    next = i < line.Length - 1 ? char.ToUpperInvariant(line[i + 1]) : '\0';

                    if (strEnd == -1)
                    {
                        // The first character must be a digit; failing here, or anywhere strEnd is
                        // cleared, ends in a format exception below.
                        if ('0' > curr || curr > '9')
                            break;
                        strEnd = i;
                    }
                    else if ('0' <= curr && curr <= '9')
                        strEnd = i;
                    else if (curr == '.')
                    {
                        // A second point is rejected, and clearing strEnd demands at least one
                        // digit after the point, so 1. and 1.Name both fail.
                        if (!hasPoint)
                        {
                            hasPoint = true;
                            strEnd = -1;
                        }
                        else
                            throw new GustFrontException("不正な形式の小数です。");
                    }
                    else if (curr == 'E')
                    {
                        if (!hasExponential)
                        {
                            // A sign right after E is skipped by the extra increment. Exponent
                            // forms count as real numbers even without a point, so 1E3 becomes a
                            // double.
                            if (next == '+' || next == '-')
                                i++;
                            hasPoint = true;
                            hasExponential = true;
                            strEnd = -1;
                        }
                        else
                            throw new GustFrontException("不正な形式の小数です。");
                    }
                    else if (curr == 'L' || curr == 'I' || curr == 'S' || curr == 'B')
                    {
                        // Integer suffixes are refused once a point or exponent has been seen, so
                        // 1.5L raises an error instead of being truncated.
                        if (!hasPoint)
                        {
                            if (next != '.' && IsSeparator(next))
                                strEnd = i;
                            else
                                strEnd = -1;
                            suffix = curr;
                            break;
                        }
                        else
                            throw new GustFrontException("不正な形式の整数です。");
                    }
                    else if (curr == 'R' || curr == 'F' || curr == 'D')
                    {
                        // R, F or D forces a real number even for a digits-only literal: 2F
                        // becomes a float token and 2D a decimal token.
                        if (next != '.' && IsSeparator(next))
                        {
                            hasPoint = true;
                            strEnd = i;
                        }
                        else
                            strEnd = -1;
                        suffix = curr;
                        break;
                    }
                    else if (curr == '.' || IsSeparator(curr))
                        break;
                    else
                    {
                        // A letter that is not a suffix, as in 12abc, makes the literal malformed
                        // rather than splitting it into a number and a name.
                        strEnd = -1;
                        break;
                    }
                }
                if (strEnd != -1)
                {
                    // 可能な範囲でさまざまな数値型に解釈された

                    if (!hasPoint)
                    {
                        // With a suffix, strEnd points at the letter, so strEnd - start digits are
                        // taken; otherwise strEnd is the last digit and one more is added. 42L and
                        // 42 therefore both yield the text 42.
                        ulong value = ulong.Parse(line.Substring(start,
                            strEnd - start + (suffix != '\0' ? 0 : 1)),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture);

                        // Same two's-complement negation as for hex literals; -0 keeps its
                        // separate '-' token.
                        if (hasNegative && value != 0)
                        {
                            // ないと思うけど INT64.MinValue を処理できるようにしておく
                            value = ~value + 1;
                            tokens.RemoveAt(tokens.Count - 1);
                        }

                        // Integer tokens use the same layout as hex ones, so 42 and 0x2A produce
                        // identical tokens.
                        byte[] bytes = BitConverter.GetBytes(value);
                        StringBuilder tok =
                            new StringBuilder(16);
                        tok.Append(new char[] { '0', suffix == '\0' ? 'I' : suffix });
                        for (int i = 0; i < bytes.Length; i++)
                            tok.Append(bytes[i].ToString("X2"));

                        tokens.Add(tok.ToString());
                    }
                    else
                    {
                        byte[] bytes = null;
                        StringBuilder tok =
                            new StringBuilder(32);

                        // The payload depends on the suffix: D gives the 16 bytes of
                        // decimal.GetBits, F the 4 bytes of a float, and R or no suffix the 8
                        // bytes of a double. Unlike the integer case, the sign is applied to the
                        // parsed value.
                        switch (suffix)
                        {
                            case 'D':
                                decimal dec =
                                    decimal.Parse(line.Substring(start,
                                    strEnd - start + (suffix != '\0' ? 0 : 1)),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture);
                                if (hasNegative)
                                    dec = -dec;
                                // decimal.GetBits returns four ints, copied in order as 4-byte
                                // BitConverter chunks, so a decimal token carries 32 hex digits
                                // after 0D.
                                int[] decbits = decimal.GetBits(dec);
                                bytes = new byte[4 * decbits.Length];
                                for (int i = 0; i < decbits.Length; ++i)
                                {
                                    Array.Copy(BitConverter.GetBytes(decbits[i]), 0, bytes, i * 4, 4);
                                }
                                break;

                            case 'F':
                                float fl =
                                    float.Parse(line.Substring(start,
                                    strEnd - start + (suffix != '\0' ? 0 : 1)),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture);

                                bytes = BitConverter.GetBytes(!hasNegative ? fl : -fl);
                                break;

                            default:
                                double db =
                                    double.Parse(line.Substring(start,
                                    strEnd - start + (suffix != '\0' ? 0 : 1)),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture);

                                bytes = BitConverter.GetBytes(!hasNegative ? db : -db);
                                break;
                        }

                        // With no suffix the type letter is R, so 1.5 yields a 0R token followed
                        // by 16 hex digits.
                        tok.Append(new char[] { '0', suffix == '\0' ? 'R' : suffix });
                        for (int i = 0; i < bytes.Length; i++)
                            tok.Append(bytes[i].ToString("X2"));

                        // For reals the unary '-' token is removed even when the value is zero,
                        // because the sign was already applied to the parsed number.
                        if (hasNegative)
                            tokens.RemoveAt(tokens.Count - 1);
                        tokens.Add(tok.ToString());
                    }

                    return strEnd;
                }
                else
                    if (!hasPoint)
                        throw new GustFrontException("不正な形式の整数です。");
                    else
                        throw new GustFrontException("不正な形式の小数です。");
            }
        }

        /// <summary>
        /// ソースから文字列を読み込みます。
        /// </summary>
        /// <param name="line">対象となる行。</param>
        /// <param name="start">開始インデックス。</param>
        /// <param name="tokens">読み込んだトークンの格納先。</param>
        /// <returns>終了インデックス。</returns>
        private static int EncodeString(string line, int start, List<string> tokens)
        {
            // strEnd starts at the opening quote's index; if it is still there after the loop, no
            // closing quote was found.
            int strEnd = start;
            StringBuilder sb =
                new StringBuilder(line.Length);
            for (int i = start + 1; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    // Two quotes in a row stand for one quote character: the second quote is
                    // skipped over and then appended below, so the source text "a""b" holds a"b.
                    if (i != line.Length - 1 && line[i + 1] == '"')
                        i++;
                    else
                    {
                        strEnd = i;
                        break;
                    }
                }
                // Reaching the line's last character without a closing quote is an error, because
                // this scan reads only the current line and a string cannot continue with _.
                if (i < line.Length - 1)
                    sb.Append(line[i]);
                else
                    throw new GustFrontException("文字列が閉じていません。");
            }
            // An opening quote that is the line's last character leaves the loop above unrun.
            if (strEnd == start)
                throw new GustFrontException("文字列が閉じていません。");

            // 文字列のハンドルを作成
            // 今のところは文字列内に含まれるバイナリを
            // 16 進数で 2 文字ずつ表記することにする
            StringBuilder sh = new StringBuilder();
            // The token is 0T followed by four hex digits per UTF-16 char, the two bytes in
            // BitConverter order. On a little-endian machine AB becomes 0T41004200, and an empty
            // string is just 0T.
            sh.Append(new char[] { '0', 'T' });
            foreach (char ch in sb.ToString().ToCharArray())
            {
                byte[] bytes = BitConverter.GetBytes(ch);
                sh.Append(bytes[0].ToString("X2"));
                sh.Append(bytes[1].ToString("X2"));
            }

            tokens.Add(sh.ToString());

            // Returns the closing quote's index so the caller resumes after it.
            return strEnd;
        }

        /// <summary>
        /// エンコードされた文字列を通常の文字列にデコードします。
        /// </summary>
        /// <param name="token">エンコードされた文字列を含むトークン。</param>
        /// <returns>通常の文字列。</returns>
        private static string DecodeString(string token)
        {
            // Reverses EncodeString. The hex after the 0T prefix is read two digits per byte, so
            // 0T41004200 (length 10) fills 10 / 2 - 1 = 4 bytes, and each byte pair becomes one
            // char through BitConverter.ToChar, the same byte order used when encoding.
            byte[] bytes = new byte[token.Length / 2 - 1];
            // 先頭の 2 バイト "0T" を無視して開始
            for (int i = 2; i < token.Length; i += 2)
                bytes[i / 2 - 1] = byte.Parse(token.Substring(i, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);

            StringBuilder str =
                new StringBuilder(token.Length / 2 - 1);
            for (int i = 0; i < bytes.Length; i += 2)
                str.Append(BitConverter.ToChar(bytes, i));

            return str.ToString();
        }

        /// <summary>
        /// 指定した文字が記号文字かどうかを判定します。
        /// </summary>
        /// <param name="c">記号文字かどうか判定する文字。</param>
        /// <returns>
        /// 指定した文字が記号文字であれば、
        /// true。
        /// それ以外の場合、
        /// false。
        /// </returns>
        private static bool IsSymbol(char c)
        {
            // These characters become tokens of their own in ParseImpl and end any word being
            // read, '.' included, so a.b splits into a, '.' and b.
            return Array.IndexOf(symbolic_chars, c) != -1;
        }
        #endregion

        /// <summary>
        /// このモジュールの参照先を取得します。
        /// </summary>
        /// <returns>参照先を表した配列。</returns>
        internal ModuleInfo[] GetReferences()
        {
            return myRefMods.ToArray();
        }

        /// <summary>
        /// 指定した文字が区切り文字かどうかを判定します。
        /// </summary>
        /// <param name="c">区切り文字かどうか判定する文字。</param>
        /// <returns>
        /// 指定した文字が区切り文字であれば、true。
        /// それ以外の場合、false。
        /// </returns>
        private static bool IsSeparator(char c)
        {
            // Decides whether a character may follow a numeric suffix: whitespace, the end-of-line
            // marker '\0', the comment quote, and most operator and bracket characters. '.' is in
            // the set, but EncodeNumeric excludes it separately.
            if (char.IsWhiteSpace(c))
                return true;
            switch (c)
            {
                case '\0':
                case '%':
                case '\'':
                case '(':
                case ')':
                case '*':
                case '+':
                case ',':
                case '-':
                case '.':
                case '/':
                case '<':
                case '=':
                case '>':
                case '[':
                case ']':
                case '{':
                case '}':
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Looks up a reflection type by name, ignoring case. Each assembly is tried first with the
        /// bare name, then with each using namespace put in front; the first hit wins and null
        /// means no match. The assembly list is the snapshot taken when this ModuleInfo was
        /// created.
        /// </summary>
        private Type SearchType(string type_name)
        {

            Type type = null;
            for (int i = 0; i < myAssemblies.Length; i++)
            {
                type = myAssemblies[i].GetType(type_name, false, true);
                if (type != null) return type;

                foreach (string ns in myUsingNamespaces)
                {
                    type = myAssemblies[i].GetType(ns + "." + type_name, false, true);
                    if (type != null) return type;
                }
            }
            return null;
        }
        #region 解析
        /// <summary>
        /// Rewrites one statement's tokens in place and returns the same list, in three passes run
        /// in order: brackets become calls, constant members and import aliases are substituted,
        /// and then type names are resolved. proc supplies the names that count as values so they
        /// are not taken for types.
        /// </summary>
        internal List<string> ExpandAlias(ProcedureInfo proc, List<string> tokens)
        {
            int i = 0;

            // 添え字 ([, ]) を具象化
            while (i < tokens.Count)
            {
                // The bracket becomes '(' first; what is inserted in front of it depends on
                // whether it stands where an operand is expected.
                if (tokens[i] == "[")
                {
                    tokens[i] = "(";
                    string prevToken = null;

                    if (i > 0)
                        prevToken = tokens[i - 1];

                    // 単項演算しているかどうかに分岐する
                    // A[...] や A["..."]
                    if (prevToken == null || prevToken == "(" || prevToken == "," || ProcedureInfo.IsOperator(prevToken))
                    {
                        // 単項演算しているほう
                        tokens.Insert(i, "GetElement");
                        // In operand position, [Name] turns into GetElement ( "Name" ): the token
                        // after the bracket is quoted and encoded as a string literal, and i is
                        // moved onto that literal.
                        List<string> sbuf = new List<string>(1);
                        EncodeString("\"" + tokens[i + 2] + "\"", 0, sbuf);
                        tokens[i + 2] = sbuf[0];
                        i += 2;
                    }
                    else
                    {
                        // メンバ変数アクセス
                        tokens.Insert(i, "Default");
                        // After an operand, x[i] becomes x . Default ( i ), an indexer call
                        // through a member named Default; i += 3 then moves past the inserted
                        // tokens and '(' to the first argument.
                        tokens.Insert(i, ".");
                        i += 3;
                    }

                    continue;
                }
                else if (tokens[i] == "]")
                {
                        // Closing brackets only need to become ')', since bracket matching was
                        // already checked while tokenizing.
                        tokens[i] = ")";
                        i++;
                    continue;
                }
                else if (tokens[i] == "{")
                {
                    tokens[i] = "(";
                    // A brace list such as {1, 2} becomes CreateList ( 1 , 2 ); i += 2 steps past
                    // CreateList and '('.
                    tokens.Insert(i, "CreateList");
                    i += 2;                    
                    continue;
                }
                else if (tokens[i] == "}")
                {
                    tokens[i] = ")";
                    i++;
                    continue;
                }
                i++;
            }



            // 先行定義された定数と Import で定義した別名を処理
            i = 0;
            // A constant is matched as three tokens, Group . Member, with both names compared
            // ignoring case, and collapses into the stored literal token. For Color . Red, the
            // three tokens become one, and i is pulled back two so it indexes that replacement.
            while (i < tokens.Count)
            {
                string value = null;
                if (i >= 2 &&
                    tokens[i - 1] == "." &&
                    myConstants.ContainsKey(tokens[i - 2]) &&
                    myConstants[tokens[i - 2]].TryGetValue(tokens[i], out value))
                {
                    tokens.RemoveRange(i - 2, 2);
                    i -= 2;
                    tokens[i] = value;
                }
                else
                {
                    string[] tok = null;
                    // An alias is replaced by its stored token sequence. Scanning resumes after
                    // the first spliced token, so the later tokens of the expansion are checked
                    // again for constants and aliases.
                    if (myImports.TryGetValue(tokens[i], out tok))
                    {
                        tokens.RemoveAt(i);
                        tokens.InsertRange(i, tok);
                    }
                }
                i++;
            }

            i = 0;
            // isImmediatelyAfterSymbol marks operand position: true at the start and after '(',
            // ',' or any operator other than '.', so a name right after a '.' is never tried as a
            // type.
            bool isImmediatelyAfterSymbol = true;
            // 型名を展開
            while (i < tokens.Count)
            {
                if (isImmediatelyAfterSymbol)
                {
                    string str = tokens[i];

                    // ")" と演算子と変数名は除く
                    if (str != ")" &&
                        !ProcedureInfo.IsOperator(str) &&
                        !proc.IsValue(str))
                    {
                        // Only names in operand position that are not ')', an operator or one of
                        // proc's values are tried as types.
                        Type type = SearchType(str);

                        // "Namespace . Class" で定義されるかもしれないので
                        // 最大でそこまで遡る
                        int j;
                        // Extends the name one '.' segment at a time and keeps the longest prefix
                        // that resolves, stopping at the first failure after a hit. For System .
                        // Text . StringBuilder . Create, System and System.Text fail,
                        // System.Text.StringBuilder resolves, and adding Create fails, leaving j
                        // on StringBuilder.
                        for (j = i; j < tokens.Count - 2 && tokens[j + 1] == "."; j += 2)
                        {
                            str += "." + tokens[j + 2];
                            Type tmp = SearchType(str);
                            if (tmp != null)
                            {
                                type = tmp;
                            }
                            else if (type != null) break;
                        }
                        
                        // タイプがなければ無視
                        if (type == null)
                        {
                            // With no type found, a name followed by '.' is glued to the next
                            // segment, so Lib . Func becomes the single token Lib.Func and i moves
                            // past it; any other name is simply skipped.
                            if (i < tokens.Count - 2 && tokens[i + 1] == ".")
                            {
                                tokens[i] = tokens[i] + "." + tokens[i + 2];
                                tokens.RemoveRange(i + 1, 2);
                                i++;
                            }
                            else
                                i = j + 1;
                        }

                        // "Namespace . Class" は二つのトークンから
                        // "FullName" の一つのトークンに置換される
                        else
                        {
                            // The tokens from the first segment through j are replaced by the
                            // type's FullName, so the chain above becomes
                            // System.Text.StringBuilder . Create.
                            if (j > i)
                            {
                                tokens.RemoveRange(i, j - i + 1);
                                tokens.Insert(i, type.FullName);
                            }
                            else
                                tokens[i] = type.FullName;

                            // i += 3 steps past the type token and the two tokens after it,
                            // typically '.' and a member name.
                            i += 3;
                        }
                        isImmediatelyAfterSymbol = false;
                    }
                    else
                    {
                        i++;
                        // An operator other than '.' keeps operand position, while ')' or a value
                        // name ends it, so a name right after those is not tried as a type.
                        isImmediatelyAfterSymbol = str == "(" || str == "," || (str != "." && ProcedureInfo.IsOperator(str));
                    }
                }
                else
                {
                    string str = tokens[i++];
                    isImmediatelyAfterSymbol = str == "(" || str == "," || (str != "." && ProcedureInfo.IsOperator(str));
                }
            }

            return tokens;
        }

        /// <summary>
        /// Reads the module line by line, tokenizes each line and dispatches it. Inside an open
        /// block the line belongs to that block; otherwise it must start a Reference, Constant,
        /// Import or Procedure block or be a Dim. lineNumber is passed by reference so Parse still
        /// sees the line being parsed when an exception escapes.
        /// </summary>
        private void ParseImpl(StreamReader reader,
            Converter<string, Stream> stream_getter, ref int lineNumber)
        {
            // joinedLineCount counts lines pulled in by _ continuations. The loop increment adds
            // it to lineNumber only after the statement, so errors inside a joined statement
            // report its first line.
            int joinedLineCount = 0;
            // mode holds the nesting of open blocks; lblIf, lblDo, lblFor and varFor are handed to
            // ProcedureInfo.ParseStatement and live across the whole file.
            Stack<BlockMode> mode = new Stack<BlockMode>();
            Stack<string> lblIf = new Stack<string>();
            List<string> lblDo = new List<string>();
            List<string> lblFor = new List<string>();
            List<string> varFor = new List<string>();
            ProcedureInfo currProc = null;
            // Name of the Constant group being filled; it is set when a Constant block opens and
            // read by each of its member lines.
            string constantname = null;

            // 構文解析で蓄積し、クリアする
            List<string> tokens = new List<string>(32);

            for (string line = reader.ReadLine(); line != null;
                lineNumber += joinedLineCount, joinedLineCount = 0, line = reader.ReadLine())
            {
                lineNumber++;
                // Inside a procedure, every line this loop reads, including blank, comment and End
                // lines, emits an SRC_OR instruction carrying the current line number before any
                // statement code.
                if (currProc != null) currProc.Emit(Opcodes.SRC_OR, 0, new object[] { lineNumber });

                tokens.Clear();

                // トークンにエンコードして処理

                // 自前で解析

                Stack<int> scope = new Stack<int>(16);
                // scope records open brackets as 0 for '(', 1 for '[' and 2 for '{'. It survives a
                // _ continuation, so brackets may span joined lines but must close by the
                // statement's end.
                for (int i = 0; i < line.Length; i++)
                {
                    char curr = line[i];
                    char next = i < line.Length - 1 ? line[i + 1] : '\0';

                    // 先頭が ' であれば、コメント
                    if (curr == '\'')
                        break;
                    else if (curr == '"')
                        i = EncodeString(line, i, tokens);
                    else if ('0' <= curr && curr <= '9')
                        i = EncodeNumeric(line, i, tokens);
                    // 注釈がアンダースコアのときは、次行は実質同一行になる
                    else if (curr == '_' && i == line.Length - 1 &&
                        i > 0 && char.IsWhiteSpace(line[i - 1]))
                    {
                        // A _ that is the line's last character and follows whitespace joins the
                        // next line. The scan restarts at index 0 of the new text (i = -1 before
                        // the increment), tokens gathered so far are kept, and a missing or empty
                        // next line is an error.
                        string next_line = reader.ReadLine();
                        if (next_line != null && next_line.Length > 0)
                        {
                            line = next_line;
                            i = -1;
                            joinedLineCount++;
                            continue;
                        }
                        else
                            throw new GustFrontException("連結する行がありません。");
                    }
                    else if (IsSymbol(curr))
                    {
                        switch (curr)
                        {
                            case '(':
                                scope.Push(0);
                                tokens.Add("(");
                                break;
                            case ')':
                                // A closer must match the bracket kind on top of scope, so ( ] is
                                // rejected here rather than later.
                                if (scope.Count > 0 && scope.Pop() == 0)
                                    tokens.Add(")");
                                else
                                    throw new GustFrontException("'( )' が一致しません。");
                                break;
                            case ',':
                            case '.':
                            case '=':
                                tokens.Add(curr.ToString());
                                break;
                            case '+':
                            case '-':
                            case '*':
                            case '/':
                            case '%':
                                // An arithmetic operator followed by '=' forms a compound token
                                // such as +=.
                                if (next == '=')
                                {
                                    tokens.Add(new string(new char[] { curr, '=' }));
                                    i++;
                                }
                                else
                                    tokens.Add(curr.ToString());
                                break;
                            case '<':
                                if (next == '=')
                                {
                                    tokens.Add("<=");
                                    i++;
                                }
                                else if (next == '<')
                                {
                                    // next looks only one character ahead, so the third character
                                    // of <<= is read with its own bounds check.
                                    if (i < line.Length - 2 && line[i + 2] == '=')
                                    {
                                        tokens.Add("<<=");
                                        i += 2;
                                    }
                                    else
                                    {
                                        tokens.Add("<<");
                                        i++;
                                    }
                                }
                                else if (next == '>')
                                {
                                    tokens.Add("<>");
                                    i++;
                                }
                                else
                                    tokens.Add("<");
                                break;
                            case '>':
                                if (next == '=')
                                {
                                    tokens.Add(">=");
                                    i++;
                                }
                                else if (next == '>')
                                {
                                    if (i < line.Length - 2 && line[i + 2] == '=')
                                    {
                                        tokens.Add(">>=");
                                        i += 2;
                                    }
                                    else
                                    {
                                        tokens.Add(">>");
                                        i++;
                                    }
                                }
                                else
                                    tokens.Add(">");
                                break;
                            case '[':
                                scope.Push(1);
                                tokens.Add("[");
                                break;
                            case ']':
                                if (scope.Count > 0 && scope.Pop() == 1)
                                    tokens.Add("]");
                                else
                                    throw new GustFrontException("'[ ]' が一致しません。");
                                break;
                            case '{':
                                scope.Push(2);
                                tokens.Add("{");
                                break;
                            case '}':
                                if (scope.Count > 0 && scope.Pop() == 2)
                                    tokens.Add("}");
                                else
                                    throw new GustFrontException("'{ }' が一致しません。");
                                break;
                        }
                    }
                    else if (!char.IsWhiteSpace(curr))
                    {
                        // Any other non-blank character starts a word that runs until a symbol,
                        // whitespace or a comment quote. A ':' does not end it, so a label such as
                        // Start: stays one token with its colon.
                        int end = i + 1;
                        for (; end < line.Length; end++)
                        {
                            next = line[end];
                            if (IsSymbol(next) ||
                                char.IsWhiteSpace(line[end]))
                            {
                                tokens.Add(line.Substring(i, end - i));
                                // i is set one before the terminator, so the loop increment lands
                                // on the terminator, which is then tokenized or starts a comment.
                                i = end - 1;
                                break;
                            }
                            else if (next == '\'')
                            {
                                tokens.Add(line.Substring(i, end - i));
                                i = end - 1;
                                break;
                            }
                        }
                        // A word running to the end of the line is taken whole and ends the scan.
                        if (end == line.Length)
                        {
                            tokens.Add(line.Substring(i, line.Length - i));
                            break;
                        }
                    }
                }
                // Brackets still open at the end of the statement are an error.
                if (scope.Count > 0)
                    throw new GustFrontException("括弧が一致しません。");
                // Blank and comment-only lines produce no tokens and are skipped.
                if (tokens.Count == 0)
                    continue;

                // 明示的に定義されたブロックが有効な間は
                // その終わり ("End")以外はブロックの解析を行わない
                if (mode.Count > 0)
                {
                    // While a block is open, only a line whose first token is End closes it. Words
                    // after End are not checked, so End alone and End Procedure both close the
                    // innermost block.
                    switch (mode.Peek())
                    {
                        case BlockMode.Reference:
                            if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                            {
                                string rootns = null;
                                string modname = null;
                                // A Reference line is either Root = path or just a path. The path
                                // is the remaining tokens joined without spaces, so lib . gf names
                                // lib.gf and any spaces in a path are lost.
                                if (tokens.Count >= 3 && tokens[1] == "=")
                                {
                                    rootns = tokens[0];
                                    modname = string.Concat(
                                        tokens.GetRange(2, tokens.Count - 2).ToArray());
                                }
                                else
                                    modname = string.Concat(tokens.ToArray());

                                ModuleInfo refMod = null;
                                // A module already in myRefMods, matched by FilePath ignoring
                                // case, is reused instead of being parsed again.
                                foreach (ModuleInfo mod in myRefMods)
                                {
                                    if (Util.CaseInsensitiveEquals(mod.FilePath, modname))
                                    {
                                        refMod = mod;
                                        break;
                                    }
                                }
                                if (refMod == null)
                                {
                                    // A new reference is parsed recursively with the same stream
                                    // getter and encoding. It starts with a copy of this module's
                                    // current reference list, so it can reuse modules loaded
                                    // before it.
                                    refMod = Parse(stream_getter, modname,
                                        reader.CurrentEncoding, myRefMods.ToArray());
                                    myRefMods.Add(refMod);
                                }
                                if (rootns != null)
                                    myModRootNs.Add(rootns, refMod);

                                // Every constant group of the referenced module, including groups
                                // it took from its own references, replaces any same-named group
                                // here. The group dictionaries are shared, not copied.
                                foreach (var refconst in refMod.myConstants)
                                    myConstants[refconst.Key] = refconst.Value;
                            }
                            else
                                mode.Pop();
                            continue;
                        case BlockMode.Constant:
                            if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                            {
                                // 一文中で ',' を使った複数代入はできない
                                if (tokens.Count == 3 &&
                                    tokens[1] == "=" &&
                                    tokens[2][0] == '0')
                                {
                                    // A member line must be exactly Name = literal, and only
                                    // encoded literals start with '0', so expressions and names
                                    // are refused. A repeated member name makes Dictionary.Add
                                    // throw.
                                    string value =
                                        tokens[tokens.Count - 1];
                                    myConstants[constantname].Add(
                                        tokens[0], value);
                                }
                                else
                                    throw new GustFrontException("定数の宣言が不正です。");
                            }
                            else
                                mode.Pop();
                            continue;
                        case BlockMode.Import:
                            if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                            {
                                // Alias = tokens stores the token sequence under the alias for
                                // ExpandAlias; any other line is joined into a namespace name for
                                // SearchType.
                                if (tokens.Count >= 3 && tokens[1] == "=")
                                    myImports.Add(tokens[0],
                                        tokens.GetRange(2, tokens.Count - 2).ToArray());
                                else
                                    myUsingNamespaces.Add(string.Concat(tokens.ToArray()));
                            }
                            else
                                mode.Pop();
                            continue;
                        default:
                            if (!Util.CaseInsensitiveEquals(tokens[0], "End"))
                            {
                                // ラベルを宣言
                                if (tokens[0].EndsWith(":"))
                                {
                                    // A first token ending in ':' defines a label named without
                                    // the colon; the rest of the line, if any, is parsed as a
                                    // statement.
                                    currProc.DefineLabel(tokens[0].Substring(0, tokens[0].Length - 1), true);
                                    tokens.RemoveAt(0);
                                }
                                if (tokens.Count == 0)
                                    continue;
                                currProc.ParseStatement(tokens, mode, lblIf, lblDo,
                                    lblFor, varFor);
                                continue;
                            }
                            else
                            {
                                switch (mode.Pop())
                                {
                                    case BlockMode.Procedure:
                                        // A procedure that runs off its end returns null: LDI null
                                        // and RET are appended before currProc is cleared.
                                        currProc.Emit(Opcodes.LDI, null);
                                        currProc.Emit(Opcodes.RET, 1);

                                        currProc = null;
                                        break;
                                    case BlockMode.If:
                                        // Else-If 句を多重に使っている場合に
                                        // 途中のブロック分岐終了を評価せず
                                        // 最後の終了まで全て通しで評価する
                                        string label = lblIf.Pop();
                                        // Marks every label pushed for this If at the End,
                                        // stopping at a null entry that must lie beneath them in
                                        // lblIf; without that entry Pop would throw on an empty
                                        // stack.
                                        do
                                        {
                                            currProc.MarkLabel(label);
                                            label = lblIf.Pop();
                                        }
                                        while (label != null);

                                        currProc.LeaveVarBlock();
                                        break;
                                    case BlockMode.DoWhile:
                                        // End cannot close these loop blocks, so reaching one here
                                        // reports it as left open.
                                        throw new GustFrontException("Do-While が閉じていません。");
                                    case BlockMode.Do:
                                        throw new GustFrontException("Do が閉じていません。");
                                    case BlockMode.For:
                                        throw new GustFrontException("For が閉じていません。");
                                    default:
                                        throw new GustFrontException("不正な End です。");
                                }
                            }
                            continue;
                    }
                }

                // With no block open, a line must start a top-level block or declare a global;
                // keywords are matched ignoring case.
                if (Util.CaseInsensitiveEquals(tokens[0], "Reference"))
                    mode.Push(BlockMode.Reference);
                else if (Util.CaseInsensitiveEquals(tokens[0], "Constant"))
                {
                    // Constant takes exactly one group name. Reopening an existing group,
                    // including one brought in by a Reference, adds members to it.
                    if (tokens.Count == 2 && tokens[1].Length > 0)
                    {
                        constantname = tokens[1];
                        if (!myConstants.ContainsKey(constantname))
                            myConstants.Add(constantname,
                                CollectionUtil.CreateCaseInsensitiveDictionary<string>());
                        mode.Push(BlockMode.Constant);
                    }
                    else
                        throw new GustFrontException("定数ブロックの宣言が不正です。");
                }
                else if (Util.CaseInsensitiveEquals(tokens[0], "Import"))
                    mode.Push(BlockMode.Import);
                else if (Util.CaseInsensitiveEquals(tokens[0], "Procedure"))
                {
                    // Accepts Procedure Name, or Procedure Name ( ... ) with ')' last. Parameters
                    // sit at every second index from 3, each followed by ',' or ')'; Procedure Add
                    // ( a , b ) gives a and b, and Procedure F ( ) gives none.
                    if (tokens.Count == 2 || tokens.Count >= 4 && tokens[2] == "(" &&
                        tokens[tokens.Count - 1] == ")")
                    {
                        string name = tokens[1];
                        if (!myProcedures.ContainsKey(name))
                        {
                            List<string> parameters = new List<string>();
                            for (int i = 3; i < tokens.Count - 1; i += 2)
                            {
                                parameters.Add(tokens[i]);
                                if (tokens[i + 1] != ")" && tokens[i + 1] != ",")
                                    throw new GustFrontException("引数の指定に誤りがあります。");
                            }
                            currProc = new ProcedureInfo(this, name, parameters.ToArray());
                            // currProc receives the body lines until the matching End; a name that
                            // matches an existing procedure ignoring case is refused.
                            myProcedures.Add(name, currProc);

                            mode.Push(BlockMode.Procedure);
                        }
                        else
                            throw new GustFrontException(
                                string.Format("プロシージャ {0} は既に存在しています。", name));
                    }
                    else
                        throw new GustFrontException("プロシージャの宣言が不正です。");
                }
                else if (Util.CaseInsensitiveEquals(tokens[0], "Dim"))
                {
                    if (tokens.Count > 1)
                    {
                        string vname = tokens[1];
                        // Duplicate globals are found by a case-insensitive linear scan.
                        for (int i = 0; i < myGlobalVariables.Count; i++)
                        {
                            if (Util.CaseInsensitiveEquals(myGlobalVariables[i], vname))
                                throw new GustFrontException(
                                    "同じ名前を持つグローバル変数が既に宣言されています。");
                        }
                        if (tokens.Count > 2 && tokens[2] == "=")
                        {
                            if (tokens.Count > 3)
                            {
                                // Dim x = expr compiles expr into the !init procedure, then
                                // registers x and emits the store, so the initializer code follows
                                // Dim order.
                                List<string> condition = tokens.GetRange(3, tokens.Count - 3);
                                myGlobalInitializer.ParseCondition(condition);
                                myGlobalVariables.Add(vname);
                                myGlobalInitializer.EmitStore(vname);
                            }
                            else
                                throw new GustFrontException("代入する値がありません。");
                        }
                        else
                            myGlobalVariables.Add(vname);
                    }
                    else
                        throw new GustFrontException("変数名がありません。");
                }
                else
                    throw new GustFrontException("ブロックを識別できません。");
            }
            // A block still open at the end of the file is an error.
            if (mode.Count > 0)
                throw new GustFrontException("ブロックが閉じていません。");

            // The global initializer is closed only after the whole file has been read, so it
            // holds every Dim initializer.
            myGlobalInitializer.Emit(Opcodes.LDI, null);
            myGlobalInitializer.Emit(Opcodes.RET, 0);
            myGlobalInitializer.RestoreStrings();

            foreach (ProcedureInfo proc in myProcedures.Values)
                proc.RestoreStrings();
        }
        #endregion

        /// <summary>
        /// 文字列ソースを解析してモジュール情報にコンパイルします。
        /// </summary>
        /// <param name="source">文字列ソース</param>
        /// <param name="enc">エンコードされた文字列をデコードするエンコーディング。</param>
        /// <param name="ref_of_root">
        /// 参照元が指定されている場合にはその参照元。
        /// </param>
        /// <returns>
        /// 指定したソースのモジュール情報。
        /// </returns>
        /// <exception cref="GustFrontException">
        /// 指定したソースの解析に失敗した場合、
        /// もしくはソース中に記述された記号が不正である場合。
        /// </exception>
        private static ModuleInfo Parse(
            Converter<string, Stream> stream_getter,
            string source, Encoding enc, ModuleInfo[] ref_of_root)
        {
            ModuleInfo mod = new ModuleInfo();
            mod.FilePath = source;
            // Each module gets its own !init procedure before parsing, since Dim lines write into
            // it.
            mod.myGlobalInitializer = new ProcedureInfo(mod, "!init", new string[0]);

            // Modules already known to the referencing module are preloaded so Reference blocks
            // can reuse them; the root call passes null.
            if (ref_of_root != null)
                mod.myRefMods.AddRange(ref_of_root);

            int lineNo = 0;
            // The reader wraps whatever stream stream_getter returns for the source name and is
            // disposed whether parsing ends normally or fails.
            using (StreamReader reader =
                new StreamReader(stream_getter(source), enc))
            {
                try
                {
                    mod.ParseImpl(reader, stream_getter, ref lineNo);
                }
                catch (Exception e)
                {
                    // An exception from ParseImpl, nested References included, is reported with
                    // its message, this module's source name and the line lineNo had reached. The
                    // report is written to Trace and rethrown as GustFrontException with the
                    // original as inner exception, so a nested failure is wrapped once per module
                    // level.
                    StringBuilder sb = new StringBuilder(256);
                    sb.AppendLine("スクリプトを解析中にエラーが発生しました。");
                    sb.Append("詳細:");
                    sb.AppendLine(e.Message);
                    sb.Append("ファイル:");
                    sb.AppendLine(source);
                    sb.Append("行:");
                    sb.AppendLine(lineNo.ToString());
                    System.Diagnostics.Trace.Write(sb.ToString());
                    throw new GustFrontException(sb.ToString(), e);
                }
            }

            return mod;
        }
        #region Default
        /// <summary>
        /// 文字列ソースを解析してモジュール情報にコンパイルします。
        /// </summary>
        /// <param name="stream_getter"></param>
        /// <param name="source">ソースが記述されているファイルのパス。</param>
        /// <param name="enc">エンコードされた文字列をデコードするエンコーディング。</param>
        /// <returns>
        /// 指定したソースのモジュール情報。
        /// </returns>
        /// <exception cref="GustFrontException">
        /// 指定したソースの解析に失敗した場合、
        /// もしくはソース中に記述された記号が不正である場合。
        /// </exception>
        internal static ModuleInfo Parse(
            Converter<string, Stream> stream_getter, string source, Encoding enc)
        {
            // Entry point for a root module, which has no inherited references.
            return Parse(stream_getter, source, enc, null);
        }

#endregion
        }
}
