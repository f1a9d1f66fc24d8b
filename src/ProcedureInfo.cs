/*
 * Holds one script procedure's command list and compiles its tokenized statements into it.
 * ParseStatement handles the block keywords (If, ElseIf, Else, Do, Loop, For, Next, Dim) and
 * passes other lines to ParseExpression or ParseCondition. Those rewrite infix tokens into prefix
 * call form with OpToFunc, then turn that form into stack commands with ParseFunc, through
 * EmitLoad, EmitStore and Emit. Jumps name labels whose positions are the command count at the
 * time they are marked. Locals live in two lists: each declaration gets a permanent slot, and a
 * stack of block starts trims the in-scope list when a block closes. RestoreStrings is meant to
 * run once emission is complete, since it rewrites the commands in place and turns label names
 * into final indexes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gust;
namespace GustFront
{
	/// <summary>
	///     プロシージャのコードを保持するクラスです。
	/// </summary>
	internal class ProcedureInfo
	{
		/// <summary>
		///     自分を定義するモジュールを取得します。
		/// </summary>
		public ModuleInfo Module {
			get {
				return myModule;
			}
		}
		/// <summary>
		///     プロシージャ名を取得します。
		/// </summary>
		public string Name {
			get {
				return myName;
			}
		}
		/// <summary>
		///     プロシージャの引数名を取得します。
		/// </summary>
		/// <returns>引数がなければ要素数 0 の配列を返します。</returns>
		public string[] GetArgumentNames() {
			return myArgumentNames;
		}
		/// <summary>
		///     スクリプトコマンドコレクションを取得します。
		/// </summary>
		public List<ScriptCommand> Lines {
			get {
				// The live list is returned, so commands added or replaced through it change this
				// procedure directly; RestoreStrings edits the same list.
				return myLines;
			}
		}
		/// <summary>
		///     このプロシージャのラベルのコレクションです。
		/// </summary>
		private Dictionary<string, int> myLabels = CollectionUtil.CreateCaseInsensitiveDictionary<int>(16);
		/// <summary>
		///     このプロシージャで定義されているローカル変数名のコレクションです。
		/// </summary>
		private List<string> myLocalDataNames = new List<string>();
		/// <summary>
		///     このプロシージャのスクリプトコマンドコレクションです。
		/// </summary>
		private List<ScriptCommand> myLines = new List<ScriptCommand>(128);
		/// <summary>
		///     このプロシージャで定義されているローカル変数名のコレクション (影法師を除外したもの) です。
		/// </summary>
		private List<string> myCurrentLocalDataNames = new List<string>();
		/// <summary>
		///     このプロシージャで定義されているブロックの先頭のインデックスのコレクションです。
		/// </summary>
		private Stack<int> myVarBlockIndexes = new Stack<int>();
		/// <summary>
		///     所属するモジュールを格納します。
		/// </summary>
		private ModuleInfo myModule;
		/// <summary>
		///     名前を格納します。
		/// </summary>
		private string myName;
		/// <summary>
		///     引数名の配列を格納します。
		/// </summary>
		private string[] myArgumentNames;
		/// <summary>
		///     生成したラベルの数を格納します。
		/// </summary>
		private int myInnerLabelCount;
		/// <summary>
		///     プロシージャ情報クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="module">このプロシージャの親モジュール。</param>
		/// <param name="name">プロシージャ名。</param>
		/// <param name="args">引数名の配列。</param>
		public ProcedureInfo(ModuleInfo module, string name, string[] args) {
			// The argument array is kept as given; EmitLoad, EmitStore and IsValue search it by
			// position, so an argument's index in it becomes its LDA or STA operand.
			myModule = module;
			myName = name;
			myArgumentNames = args;
		}
		/// <summary>
		///     文字列定数を戻します。
		/// </summary>
		public void RestoreStrings() {
			// Works in four passes. The first decodes LDI literals, resolves leftover identifiers
			// and folds member lookups on types; the second merges a load into the operator after
			// it; the third deletes NOP lines; the fourth patches jump targets and moves operands
			// into their final slots. lblMap follows all these edits: its index is a position as
			// recorded when a label was marked, its value is where that command sits now. The
			// loaded assemblies are gathered once for the type lookups in the first and fourth
			// passes.
			System.Reflection.Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies(); // 参照可能なアセンブリ。
			// Indexes must reach the line count itself, because a label marked after the last
			// command records that count; doubling the size covers it. Identity values mean no
			// command has moved yet.
			int[] lblMap = new int[myLines.Count * 2];
			for (int nl = 0; nl < lblMap.Length; nl++) {
				lblMap[nl] = nl;
			}
			int n;
			for (n = 0; n < myLines.Count; n++) {
				ScriptCommand l = myLines[n];
				// Only LDI and CALL lines are rewritten below; for the rest the operand is read
				// just to skip empty ones.
				string s = Convert.ToString(l.Argument1);
				if (s != null && s.Length > 0) {
					// A trailing dot marks a member name written by Op2ToFunc for the '.'
					// operator. It is dropped for the lookups, while the unchanged Argument1 still
					// carries it for the import check further down.
					if (s.EndsWith(".")) {
						s = s.Substring(0, s.Length - 1);
					}
					if (l.Opcode == Opcodes.LDI) {
						// An encoded literal is '0', a type letter, then two hex digits per byte.
						// For 0I01000000 the length is 10, giving 10 / 2 - 1 = 4 bytes 01 00 00
						// 00, which BitConverter reads as the Int32 1 on a little-endian machine.
						// A type letter not listed below leaves the encoded text in place.
						if (s.Length >= 2 && s[0] == '0') {
							byte[] byteData = new byte[s.Length / 2 - 1]; // 型文字と符号を除いたバイナリ データ。
							for (int i = 2; i < s.Length; i += 2) {
								byteData[i / 2 - 1] = byte.Parse(s.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
							}
							switch (s[1]) {
								case 'L':    // 64 ビット整数。
									l.Argument1 = BitConverter.ToInt64(byteData, 0);
									break;
								case 'I':    // 32 ビット整数。
									l.Argument1 = BitConverter.ToInt32(byteData, 0);
									break;
								case 'S':    // 16 ビット整数。
									l.Argument1 = BitConverter.ToInt16(byteData, 0);
									break;
								case 'B':    // 8 ビットバイト。
									l.Argument1 = byteData[0];
									break;
								case 'R':    // 64 ビット浮動小数点数。
									l.Argument1 = BitConverter.ToDouble(byteData, 0);
									break;
								case 'F':    // 32 ビット浮動小数点数。
									l.Argument1 = BitConverter.ToSingle(byteData, 0);
									break;
								case 'D':    // 128 ビット固定小数点数。
									// The 16 bytes are read as four Int32 values, the array form
									// the decimal(int[]) constructor takes.
									int[] dData = new int[4]; // 4 要素の Int32 配列。
									for (int i = 0; i < dData.Length; i++) {
										dData[i] = BitConverter.ToInt32(byteData, i * 4);
									}
									l.Argument1 = new decimal(dData);
									break;
								case 'T':    // 文字列。
									// Each character occupies two bytes and is read with
									// BitConverter.ToChar.
									StringBuilder text = new StringBuilder(s.Length / 2 - 1);
									for (int i = 0; i < byteData.Length; i += 2) {
										text.Append(BitConverter.ToChar(byteData, i));
									}
									l.Argument1 = text.ToString();
									break;
							}
						} else if (Util.CaseInsensitiveEquals(s, "True")) {
							l.Argument1 = true;
						} else if (Util.CaseInsensitiveEquals(s, "False")) {
							l.Argument1 = false;
						} else if (Util.CaseInsensitiveEquals(s, "Nothing")) {
							l.Argument1 = null;
						} else if (Util.CaseInsensitiveEquals(s, "Infinity")) {
							// A negative infinity arrives as an Infinity load followed by NEG. The
							// pair collapses into one negative-infinity load on the NEG line, the
							// first line is blanked, and n skips past the replaced line.
							if (myLines[n + 1].Opcode != Opcodes.NEG) {
								l.Argument1 = Double.PositiveInfinity;
							} else {    // -Infinity は負の無限大。
								myLines[n] = new ScriptCommand();
								myLines[n + 1] = new ScriptCommand(Opcodes.LDI, Double.NegativeInfinity);
								++n;
							}
						} else if (Util.CaseInsensitiveEquals(s, "NaN")) {
							l.Argument1 = Double.NaN;
						} else {
							// Any other text is an identifier EmitLoad could not resolve to a
							// local, argument or global. It counts as a procedure if it is
							// Module.Proc naming a procedure of a module in ModRootNs, a procedure
							// of this module, or one of a referenced module.
							bool isProcedure = false;
							int dot = s.IndexOf('.');
							if (dot != -1) {
								string modName = s.Substring(0, dot);
								string procName = s.Substring(dot + 1);
								if (myModule.ModRootNs.ContainsKey(modName) && myModule.ModRootNs[modName].GetProcedure(procName) != null) {
									isProcedure = true;
								}
							} else if (myModule.HasProcedure(s)) {
								isProcedure = true;
							} else {
								foreach (ModuleInfo module in myModule.GetReferences()) {
									if (module.HasProcedure(s)) {
										isProcedure = true;
										break;
									}
								}
							}
							if (!isProcedure) {
								// A name that is neither a procedure nor imported is an error,
								// unless its original text holds a dot: qualified names and member
								// names pass on as SpecialString markers for the type lookups
								// later.
								if (l.Argument1.ToString().IndexOf('.') == -1 && !myModule.HasImported(s)) {
									throw new GustFrontException(string.Format("識別子 {0} は不明です。", s));
								}
								l.Argument1 = new SpecialString(s);
							} else {
								// A procedure reference becomes two lines: its name as a
								// SpecialString, then a one-argument call to GetProcedure in place
								// of the original load.
								myLines.Insert(n, new ScriptCommand(Opcodes.LDI, new SpecialString(s)));
								myLines[n + 1] = new ScriptCommand(Opcodes.CALL, "GetProcedure", 1);
								// Entries above n move up by one. lblMap values never decrease
								// along the array, so the first entry above n starts the run to
								// increment. An entry equal to n stays and so lands on the
								// inserted load, the start of the pair. Example: entries 3, 5, 8
								// with an insert at n = 5 become 3, 5, 9.
								for (int i = 0; i < lblMap.Length; i++) {
									if (lblMap[i] > n) {
										for (int i2 = i; i2 < lblMap.Length; i2++) {
											++lblMap[i2];
										}
										break;
									}
								}
								// Steps onto the CALL line so the loop's increment moves past it.
								n++;
							}
						}
					} else if (l.Opcode == Opcodes.CALL && (string)l.Argument1 == "GetMember") {
						// ParseFunc loads arguments from last to first, so for GetMember(T, name.)
						// the member name is loaded first and a single-token left side T last: l1
						// is T and l2 the member name, both already turned into SpecialString by
						// earlier iterations of this loop.
						ScriptCommand l1 = myLines[n - 1]; // 引数。
						if (l1.Opcode == Opcodes.LDI && l1.Argument1 is SpecialString) {
							ScriptCommand l2 = myLines[n - 2]; // 対象。
							if (l2.Opcode == Opcodes.LDI && l2.Argument1 is SpecialString) {
								Type t = null; // 型情報。
								string tn = l1.Argument1.ToString(); // 型の名前。
								// The left side is looked up as a type name, ignoring case, in
								// each loaded assembly in turn; the first match wins.
								for (var i = 0; i < asms.Length; i++) {
									t = asms[i].GetType(tn, false, true);
									if (t != null) {
										// For a type implementing IHasCommand the whole lookup
										// becomes one direct call named assembly.type.member, with
										// two fewer arguments for the type and member name.
										// Example: T.M(x) is GetMember with 3 arguments and
										// becomes a CALL with 1. Any other type has its Type
										// object loaded in place of its name.
										if (typeof(IHasCommand).IsAssignableFrom(t)) {
											myLines[n] = new ScriptCommand(Opcodes.CALL, asms[i].GetName().Name + "." + l1.Argument1.ToString() + "." + l2.Argument1.ToString(), (int)myLines[n].Argument2 - 2);
											myLines[n - 1] = new ScriptCommand();
											myLines[n - 2] = new ScriptCommand();
										} else {
											myLines[n - 1] = new ScriptCommand(Opcodes.LDI, t);
										}
										break;
									}
								}
								// A left side that matches no loaded type fails here even though
								// it passed the import check in its own iteration.
								if (t == null) {
									throw new GustFrontException("識別子 '" + tn + "' は不明です。");
								}
							}
						}
					}
				}
			}
			// A binary operator right after a single load takes the load's operand itself. The new
			// opcode is the operator plus 1, 2, 3 or 4 for a local, argument, global or immediate
			// operand, so Opcodes must keep those four forms right after each listed operator in
			// that order. Example: LDL 2 then ADD becomes a blank line then opcode ADD + 1 with
			// operand 2. The immediate form keeps its constant in Argument2.
			for (n = 1; n < myLines.Count; n++) {
				ScriptCommand l1 = myLines[n - 1];
				ScriptCommand l = myLines[n];
				int opIndex = (int)l.Opcode;
				switch (l.Opcode) {
					case Opcodes.ADD:
					case Opcodes.SUB:
					case Opcodes.MUL:
					case Opcodes.DIV:
					case Opcodes.REM:
					case Opcodes.SAL:
					case Opcodes.SAR:
					case Opcodes.EQ:
					case Opcodes.NE:
					case Opcodes.LT:
					case Opcodes.GT:
					case Opcodes.LE:
					case Opcodes.GE:
						// An operator that a jump lands on keeps its load apart from it.
						bool isJumpTarget = false; // 演算子がジャンプ先かどうか。
						foreach (int pos in myLabels.Values) {
							// Labels never marked hold -1 and are skipped; marked ones go through
							// lblMap because the first pass may have moved commands.
							isJumpTarget |= pos >= 0 && lblMap[pos] == n;
						}
						if (isJumpTarget) {
							break;
						}
						switch (l1.Opcode) {
							case Opcodes.LDL:
								myLines[n] = new ScriptCommand((Opcodes)(opIndex + 1), l1.Argument1);
								myLines[n - 1] = new ScriptCommand();
								break;
							case Opcodes.LDA:
								myLines[n] = new ScriptCommand((Opcodes)(opIndex + 2), l1.Argument1);
								myLines[n - 1] = new ScriptCommand();
								break;
							case Opcodes.LDG:
								myLines[n] = new ScriptCommand((Opcodes)(opIndex + 3), l1.Argument1);
								myLines[n - 1] = new ScriptCommand();
								break;
							case Opcodes.LDI:
								myLines[n] = new ScriptCommand((Opcodes)(opIndex + 4), null, l1.Argument1);
								myLines[n - 1] = new ScriptCommand();
								break;
						}
						break;
				}
			}
			n = 0;
			// Entries above n drop by one. Entries equal to n stay, so a label on a removed line
			// now points at the line that moves up into its place.
			while (n < myLines.Count) {
				if (myLines[n].Opcode == Opcodes.NOP) {
					for (int i = 0; i < lblMap.Length; i++) {
						if (lblMap[i] > n) {
							for (int i2 = i; i2 < lblMap.Length; i2++) {
								--lblMap[i2];
							}
							break;
						}
					}
					myLines.RemoveAt(n);
				} else {
					n++;
				}
			}
			// Operand layout after this pass: jumps hold their final index, LDI holds 0 and its
			// value in Argument2, CALL holds the argument count in Argument1 and the name in
			// Argument2, and any other non-int Argument1 becomes 0.
			for (n = 0; n < myLines.Count; n++) {
				switch (myLines[n].Opcode) {
					case Opcodes.JMP:
					case Opcodes.JZ:
					case Opcodes.JNZ:
						// The label name gives the position recorded when it was marked, and
						// lblMap turns that into the index after all inserts and removals.
						myLines[n].Argument1 = lblMap[GetLabelIndex(myLines[n].Argument1.ToString())];
						break;
					case Opcodes.LDI:
						myLines[n].Argument2 = myLines[n].Argument1;
						myLines[n].Argument1 = 0;
						break;
					case Opcodes.CALL:
						object tmp = myLines[n].Argument1;
						myLines[n].Argument1 = myLines[n].Argument2;
						myLines[n].Argument2 = tmp;
						break;
					default:
						// This also sets Argument1 to 0 for immediate-form operators from the
						// second pass, whose constant stays in Argument2.
						if (!(myLines[n].Argument1 is int)) {
							myLines[n].Argument1 = 0;
						}
						break;
				}
				// A name kept as SpecialString ends as a Type when a loaded assembly has a type by
				// that name, or otherwise as a plain string.
				if (myLines[n].Argument2 is SpecialString) {
					string tn = myLines[n].Argument2.ToString(); // 型の名前。
					myLines[n].Argument2 = tn;
					for (int i = 0; i < asms.Length; i++) {
						Type t = asms[i].GetType(tn, false, true); // 型情報。
						if (t != null) {
							myLines[n].Argument2 = t;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Wraps an identifier so the passes in RestoreStrings can tell a name still to be resolved
		/// from a string constant decoded from a 'T' literal, which stays a plain string.
		/// </summary>
		private class SpecialString
		{
			private string myValue;
			public SpecialString(string value) {
				myValue = value;
			}
			public override string ToString() {
				return myValue;
			}
		}
		/// <summary>
		///     ラベルを定義します。
		/// </summary>
		/// <param name="mark">ラベルの場所をマークするなら true。</param>
		/// <returns>定義されたラベル名。</returns>
		public string DefineLabel(bool mark) {
			// Generated names are '@' plus a running count per procedure, such as @0 and @1. With
			// mark true the label takes the current command count, the index of the next command
			// emitted; with false it holds -1 until MarkLabel places it.
			string label = "@" + myInnerLabelCount.ToString();
			myInnerLabelCount++;
			myLabels.Add(label, mark ? myLines.Count : -1);
			return label;
		}
		/// <summary>
		///     ラベルを定義します。
		/// </summary>
		/// <param name="name">ラベル名。</param>
		/// <param name="mark">ラベルの場所をマークするなら true。</param>
		public void DefineLabel(string name, bool mark) {
			// A name already present is left untouched, so a label defined twice keeps its first
			// position.
			if (!myLabels.ContainsKey(name)) {
				myLabels.Add(name, mark ? myLines.Count : -1);
			}
		}
		/// <summary>
		///     ラベルの場所をマークします。
		/// </summary>
		/// <param name="name">ラベル名。</param>
		public void MarkLabel(string name) {
			// Overwrites any earlier position, or adds the name if it is new; the value is the
			// index the next emitted command will get.
			myLabels[name] = myLines.Count;
		}
		/// <summary>
		///     変数ブロック (ローカル変数の有効範囲) の開始を知らせます。
		/// </summary>
		public void EnterVarBlock() {
			// Records how many names are in scope so LeaveVarBlock can drop exactly those declared
			// since; Enter and Leave calls must pair up and nest.
			myVarBlockIndexes.Push(myCurrentLocalDataNames.Count);
		}
		/// <summary>
		///     変数ブロック (ローカル変数の有効範囲) の終了を知らせます。
		/// </summary>
		public void LeaveVarBlock() {
			int i = myVarBlockIndexes.Pop(); // 変数ブロックの開始位置。
			// Only the in-scope list shrinks; slots stay in myLocalDataNames, so slot numbers
			// already emitted keep their meaning.
			myCurrentLocalDataNames.RemoveRange(i, myCurrentLocalDataNames.Count - i);
		}
		/// <summary>
		///     ローカル変数を定義します。
		/// </summary>
		/// <param name="name">ローカル変数名。</param>
		public void DeclareLocal(string name) {
			// Only in-scope names are checked, so a name can be declared again once its block has
			// closed, and it then gets a new slot. Example: x in one loop takes slot 0, x in a
			// later loop slot 1.
			if (Util.CaseInsensitiveContains(myCurrentLocalDataNames, name)) {
				throw new GustFrontException(string.Format("ローカル変数 {0} は既に宣言されています。", name));
			}
			myCurrentLocalDataNames.Add(name);
			myLocalDataNames.Add(name);
		}
		/// <summary>
		///     定義されているローカル変数名のコレクションを取得します。
		/// </summary>
		public string[] GetLocalDataNames() {
			// Returns a new array of every slot in declaration order, including names whose blocks
			// have closed.
			return myLocalDataNames.ToArray();
		}
		/// <summary>
		///     指定した識別子が数値定数か、ローカル変数、引数、グローバル変数のいずれかを指すかを判断します。
		/// </summary>
		/// <param name="name">判断する識別子。</param>
		/// <returns>いずれかを指す識別子なら true、それ以外なら false。</returns>
		public bool IsValue(string name) {
			// Checks in the same order EmitLoad resolves names: a leading digit, an in-scope
			// local, an argument, then a module global.
			return char.IsDigit(name[0]) || Util.CaseInsensitiveContains(myCurrentLocalDataNames, name) || Util.CaseInsensitiveContains(myArgumentNames, name) || Util.CaseInsensitiveContains(myModule.GetGlobalVariableNames(), name);
		}
		/// <summary>
		///     変数の値をワーキング レジスタに読み込む命令を追加します。
		/// </summary>
		/// <param name="argument">参照する変数名。</param>
		public void EmitLoad(string argument) {
			// Tokens that start with a digit are literals and stay as text for RestoreStrings to
			// decode.
			if (char.IsDigit(argument[0])) {
				myLines.Add(new ScriptCommand(Opcodes.LDI, argument));
				return;
			}
			int index = -1; // 識別子を格納先のインデックス。
			// Scope is tested against the in-scope list, but the slot is the last match in the
			// full list, which is the most recent declaration of that name.
			if (Util.CaseInsensitiveContains(myCurrentLocalDataNames, argument)) {
				if ((index = Util.CaseInsensitiveLastIndexOf(myLocalDataNames, argument)) != -1) {
					myLines.Add(new ScriptCommand(Opcodes.LDL, index));
				} else {
					throw new GustFrontException("内部コンパイラ エラー 0x03 が発生しました。");
				}
			} else if ((index = Util.CaseInsensitiveIndexOf(myArgumentNames, argument)) != -1) {
				myLines.Add(new ScriptCommand(Opcodes.LDA, index));
			} else if ((index = Util.CaseInsensitiveIndexOf(myModule.GetGlobalVariableNames(), argument)) != -1) {
				myLines.Add(new ScriptCommand(Opcodes.LDG, index));
			} else {
				// Unresolved names are loaded as raw text; RestoreStrings later decides whether
				// they are procedures, imported names or errors.
				myLines.Add(new ScriptCommand(Opcodes.LDI, argument));
			}
		}
		/// <summary>
		///     ワーキング レジスタに読み込まれている値を変数に格納する命令を追加します。
		/// </summary>
		/// <param name="argument">格納先の変数名。</param>
		public void EmitStore(string argument) {
			// Resolves like EmitLoad but with no literal or fallback case, so anything that is not
			// a local, argument or global cannot be assigned.
			int index = -1; // 識別子を格納先のインデックス。
			if (Util.CaseInsensitiveContains(myCurrentLocalDataNames, argument)) {
				if ((index = Util.CaseInsensitiveLastIndexOf(myLocalDataNames, argument)) != -1) {
					myLines.Add(new ScriptCommand(Opcodes.STL, index));
				} else {
					throw new GustFrontException("内部コンパイラ エラー 0x03 が発生しました。");
				}
			} else if ((index = Util.CaseInsensitiveIndexOf(myArgumentNames, argument)) != -1) {
				myLines.Add(new ScriptCommand(Opcodes.STA, index));
			} else if ((index = Util.CaseInsensitiveIndexOf(myModule.GetGlobalVariableNames(), argument)) != -1) {
				myLines.Add(new ScriptCommand(Opcodes.STG, index));
			} else {
				throw new GustFrontException(string.Format("{0} には代入できません。", argument));
			}
		}
		/// <summary>
		///     スクリプト コマンドを生成して追加します。
		/// </summary>
		/// <param name="opcode">オペコード。</param>
		/// <param name="arg1">第 1 引数。</param>
		/// <param name="arg2">第 2 引数。</param>
		public void Emit(Opcodes opcode, object arg1, object arg2) {
			myLines.Add(new ScriptCommand(opcode, arg1, arg2));
		}
		/// <summary>
		///     スクリプト コマンドを生成して追加します。
		/// </summary>
		/// <param name="opcode">オペコード。</param>
		/// <param name="argument">第 1 引数。</param>
		public void Emit(Opcodes opcode, object argument) {
			// Jump operands are label names at this stage; RestoreStrings replaces them with
			// command indexes.
			myLines.Add(new ScriptCommand(opcode, argument));
		}
		/// <summary>
		///     引数なしのスクリプト コマンドを生成して追加します。
		/// </summary>
		/// <param name="opcode">オペコード。</param>
		public void Emit(Opcodes opcode) {
			myLines.Add(new ScriptCommand(opcode));
		}
		/// <summary>
		///     指定した名前のラベルのインデックスを取得します。
		/// </summary>
		/// <param name="name">検索するラベル名。</param>
		/// <returns>インデックス。見つからなければ -1。</returns>
		public int GetLabelIndex(string name) {
			int value;
			// A label defined but never marked yields -1 here, the same as an unknown name.
			return myLabels.TryGetValue(name, out value) ? value : -1;
		}
		/// <summary>
		///     指定したインデックスの位置のスクリプト コマンドを取得します。
		/// </summary>
		/// <param name="index">コマンドのインデックス。</param>
		/// <returns>指定した位置のスクリプト コマンド。</returns>
		public ScriptCommand GetCommand(int index) {
			return myLines[index];
		}
		/// <summary>
		///     演算子のリスト
		/// </summary>
		private static List<Dictionary<string, string>> operators;
		/// <summary>
		///     静的なコンストラクタです。
		/// </summary>
		static ProcedureInfo() {
			// Tables in precedence order, highest first: member access, unary minus,
			// multiplicative, additive, shifts, comparisons, Not, And, Or, Xor, and assignment
			// last. OpToFunc walks them in this order. The empty key in each table is a marker
			// whose value length gives the arity, one space for unary and two for binary; other
			// values are the function names the operators turn into.
			operators = new List<Dictionary<string, string>>();
			Dictionary<string, string> op = null;
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add(".", "MA");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, " ");
			op.Add("-", "NEG");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("*", "MUL");
			op.Add("/", "DIV");
			op.Add("%", "REM");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("+", "ADD");
			op.Add("-", "SUB");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("<<", "SAL");
			op.Add(">>", "SAR");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("=", "EQ");
			op.Add("<>", "NE");
			op.Add("<", "LT");
			op.Add(">", "GT");
			op.Add("<=", "LE");
			op.Add(">=", "GE");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, " ");
			op.Add("Not", "NOT");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("And", "AND");
			// AndAlso shares the AND entry, but Op2ToFunc catches it before the general case and
			// builds a short-circuit form instead; OrElse likewise.
			op.Add("AndAlso", "AND");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("Or", "OR");
			op.Add("OrElse", "OR");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			op.Add("Xor", "XOR");
			operators.Add(op);
			op = new Dictionary<string, string>();
			op.Add(string.Empty, "  ");
			// These values are only tested for membership; OpToFunc builds ST or SetMember itself
			// and picks the arithmetic function from the operator's first character.
			op.Add("=", "ST");
			op.Add("*=", "ST");
			op.Add("/=", "ST");
			op.Add("%=", "ST");
			op.Add("+=", "ST");
			op.Add("-=", "ST");
			op.Add(">>=", "ST");
			op.Add("<<=", "ST");
			operators.Add(op);
		}
		/// <summary>
		///     指定した演算子かどうかを判断します。
		/// </summary>
		/// <param name="token">判断するトークン。</param>
		/// <returns>指定した演算子なら true、それ以外なら false。</returns>
		public static bool IsOperator(string token) {
			// Keys use the default case-sensitive string comparer. Every table holds the empty
			// marker key, so an empty token also counts as an operator.
			foreach (Dictionary<string, string> op in operators) {
				if (op.ContainsKey(token)) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		///     トークン列とオペレータのインデックス値を指定して、オペレータの右オペランドを構成するトークン列を取得します。
		/// </summary>
		/// <param name="tokens">トークン列。</param>
		/// <param name="opIndex">オペレータ値のトークンのインデックス。</param>
		/// <returns>右オペランドを構成するトークン列。</returns>
		static List<string> GetRightOperand(List<string> tokens, int opIndex) {
			// An operand is one token, a bracketed group, or a name followed by a group, and the
			// result keeps its brackets. Example: in a + f ( x ) * 2 with the operator at 1, right
			// skips to 4 past f's '(' and stops on the matching ')' at 5, returning f ( x ).
			int right = opIndex + 1;
			if (right <= tokens.Count - 1) {
				int q = 0; // 括弧が整合しているかどうか調べるための括弧の対のカウント。
				if (tokens[right] == "(") {
					right++;
					q = 1;
				} else if (right < tokens.Count - 1 && tokens[right + 1] == "(") {
					right += 2;
					q = 1;
				}
				if (q > 0) {
					for (; right < tokens.Count; right++) {
						if (tokens[right] == ")") {
							q--;
							if (q == 0) {
								break;
							}
						} else if (tokens[right] == "(") {
							q++;
						}
					}
				}
			} else {					// 右オペランドがない式です。
				throw new GustFrontException("右オペランドがありません。");
			}
			return tokens.GetRange(opIndex + 1, right - opIndex);
		}
		/// <summary>
		///     トークン列とオペレータのインデックス値を指定して、オペレータの左オペランドを構成するトークン列を取得します。
		/// </summary>
		/// <param name="tokens">トークン列。</param>
		/// <param name="opIndex">オペレータ値のトークンのインデックス。</param>
		/// <returns>左オペランドを構成するトークン列。</returns>
		static List<string> GetLeftOperand(List<string> tokens, int opIndex) {
			// A left operand is one token, or a group ending in ')' traced back to its '(', plus
			// one more token when that token is a name rather than '(', ',' or an operator.
			// Example: in f ( x ) + 1 with the operator at 4, left walks from 3 to the '(' at 1
			// and then takes f at 0. This makes repeated operators group from the left: a - b - c
			// first becomes SUB ( b , a ) - c, whose left operand is then the whole SUB call.
			int left = opIndex - 1;
			if (left >= 0) {
				if (tokens[left] == ")") {
					int q = 1; // 括弧が整合しているかどうか調べるための括弧の対のカウント。
					left--;
					for (; left >= 0; left--) {
						if (tokens[left] == "(") {
							q--;
							if (q == 0) {
								break;
							}
						} else if (tokens[left] == ")") {
							q++;
						}
					}
					if (left > 0 && tokens[left - 1] != "(" && tokens[left - 1] != "," && !IsOperator(tokens[left - 1])) {
						left--;
					}
				}
			} else {					// 左オペランドがない式です。
				throw new GustFrontException("左オペランドがありません。");
			}
			return tokens.GetRange(left, opIndex - left);
		}
		/// <summary>
		///     トークン列内の 1 項演算子の演算子を、対応する関数に置き換えます。
		/// </summary>
		/// <param name="tokens">トークン列。</param>
		/// <param name="op">置き換える演算子のペアのリスト。</param>
		static void Op1ToFunc(List<string> tokens, Dictionary<string, string> op) {
			// An operator is unary only at the start or after ',', '(' or another operator, so a
			// binary minus is left alone even though '-' is in both tables. The operand's brackets
			// are dropped and put back around it, so - ( a ) becomes NEG ( a ). Scanning starts
			// again near the front after each rewrite because the list has changed length.
			for (int index = 0; index < tokens.Count; index++) {
				if (op.ContainsKey(tokens[index]) && (index == 0 || tokens[index - 1] == "," || tokens[index - 1] == "(" || IsOperator(tokens[index - 1]))) {
					List<string> rop = GetRightOperand(tokens, index);
					int rightLength = rop.Count;
					if (rop[0] == "(") {
						rop.RemoveAt(rop.Count - 1);
						rop.RemoveAt(0);
					}
					List<string> tmp = new List<string>(rop.Count + 3);
					tmp.Add(op[tokens[index]]);
					tmp.Add("(");
					tmp.AddRange(rop);
					tmp.Add(")");
					tokens.RemoveRange(index, rightLength + 1);
					tokens.InsertRange(index, tmp);
					index = 0;
				}
			}
		}
		/// <summary>
		///     トークン列内の 2 項演算子の演算子を、対応する関数に置き換えます。
		/// </summary>
		/// <param name="mustReturnValue">トークン列を返すよう要求された関数の内部トークン列かどうか。</param>
		/// <param name="tokens">トークン列。</param>
		/// <param name="op">置き換える演算子のペアのリスト。</param>
		static void Op2ToFunc(bool mustReturnValue, List<string> tokens, Dictionary<string, string> op) {
			// Only the first '=' outside all brackets is shielded; a later one, or one inside
			// brackets, becomes EQ. With mustReturnValue true every '=' is a comparison.
			if (!mustReturnValue && op.ContainsKey("<>")) {// 比較演算子の変換中は、最上位の代入の = を一時的に退避します。
				int p = 0; // 式の括弧の数をカウントします。
				for (int index = 0; index < tokens.Count; index++) {
					if (tokens[index] == "(") {
						p++;
					} else if (tokens[index] == ")") {
						p--;
					} else if (tokens[index] == "=" && p == 0) {
						tokens[index] = ":=";
						break;
					}
				}
			}
			// Each match is replaced by a call with the right operand first, because ParseFunc
			// loads arguments from last to first: a < b becomes LT ( b , a ), which loads a, then
			// b, then LT.
			for (int index = 0; index < tokens.Count; index++) {
				if (op.ContainsKey(tokens[index])) {
					List<string> lop = GetLeftOperand(tokens, index);
					int leftLength = lop.Count;
					if (lop[0] == "(") {
						lop.RemoveAt(lop.Count - 1);
						lop.RemoveAt(0);
					}
					List<string> rop = GetRightOperand(tokens, index);
					int rightLength = rop.Count;
					if (rop[0] == "(") {
						rop.RemoveAt(rop.Count - 1);
						rop.RemoveAt(0);
					}
					List<string> tmp = new List<string>(lop.Count + rop.Count + 4);
					// Becomes && ( &1 ( right ) , &2 ( left ) ). ParseFunc reaches the &2 group
					// first, loading the left side and emitting its test, then loads the right
					// side, and the &1 group marks the shared end label.
					if (Util.CaseInsensitiveEquals(tokens[index], "AndAlso")) {
						tmp.AddRange(new string[] { "&&", "(", "&1", "(" });
						tmp.AddRange(rop);
						tmp.AddRange(new string[] { ")", ",", "&2", "(" });
						tmp.AddRange(lop);
						tmp.AddRange(new string[] { ")", ")" });
					} else if (Util.CaseInsensitiveEquals(tokens[index], "OrElse")) {
						tmp.AddRange(new string[] { "||", "(", "|1", "(" });
						tmp.AddRange(rop);
						tmp.AddRange(new string[] { ")", ",", "|2", "(" });
						tmp.AddRange(lop);
						tmp.AddRange(new string[] { ")", ")" });
					} else if (op.ContainsKey("+=")) {
						tmp.Add(op[tokens[index]]);
						tmp.Add("(");
						tmp.AddRange(lop);
						tmp.Add(",");
						tmp.AddRange(rop);
						tmp.Add(")");
					} else if (op.ContainsKey(".")) {
						tmp.Add("GetMember");
						tmp.Add("(");
						tmp.AddRange(lop);
						tmp.Add(",");
						tmp.AddRange(rop);
						tmp[tmp.Count - rop.Count] += ".";
						if (rop.Count > 3) {
							tmp[tmp.Count - rop.Count + 1] = ",";
						} else if (rop.Count == 3) {
							tmp.RemoveAt(tmp.Count - 2);
						} else {
							tmp.Add(")");
						}
					} else {
						tmp.Add(op[tokens[index]]);
						tmp.Add("(");
						tmp.AddRange(rop);
						tmp.Add(",");
						tmp.AddRange(lop);
						tmp.Add(")");
					}
					// The lengths were taken before brackets were stripped, so the removed span
					// covers both operands with their brackets plus the operator.
					tokens.RemoveRange(index - leftLength, rightLength + leftLength + 1);
					tokens.InsertRange(index - leftLength, tmp);
					index = 0;
				}
			}
			// Restores the shielded assignment so the assignment step in OpToFunc can find it.
			for (int index = 0; index < tokens.Count; index++) {
				if (tokens[index] == ":=") {
					tokens[index] = "=";
					break;
				}
			}
		}
		/// <summary>
		///     内部の演算子のみをトークン列内で対応する関数に置き換えます。
		/// </summary>
		/// <param name="mustReturnValue">トークン列を返すよう要求された関数の内部トークン列かどうか。</param>
		/// <param name="tokens">トークン列。</param>
		static void OpToFunc(bool mustReturnValue, List<string> tokens) {
			// All tables but the last are applied in precedence order, and the empty-key marker
			// picks binary or unary handling.
			for (int i = 0; i < operators.Count - 1; i++) {
				if (operators[i][string.Empty].Length == 2) {
					Op2ToFunc(mustReturnValue, tokens, operators[i]);
				} else {
					Op1ToFunc(tokens, operators[i]);
				}
			}
			// Assignment is handled only for statements, never for conditions or Return values.
			// The first assignment token splits the list into target and value.
			if (!mustReturnValue) {
				Dictionary<string, string> op = operators[operators.Count - 1];
				for (int index = 0; index < tokens.Count; index++) {
					// The empty marker key is in this table too, so empty tokens are excluded
					// explicitly.
					if (tokens[index] != string.Empty && op.ContainsKey(tokens[index])) {
						List<string> tsr = tokens.GetRange(index + 1, tokens.Count - index - 1); // 代入演算子の右辺。
						List<string> tsl = tokens.GetRange(0, index); // 代入演算子の左辺。
						List<string> tmp = new List<string>(tokens.Count * 2);
						if (tokens[0] != "GetMember") {
							tmp.Add("ST");
							tmp.Add("(");
							tmp.AddRange(tsl);
							tmp.Add(",");
							// Compound forms reuse the target as the left operand of the matching
							// function, in the same right-first order: x += y becomes ST ( x , ADD
							// ( y , x ) ).
							if (tokens[index].Length == 1) {
								tmp.AddRange(tsr);
							} else {
								switch (tokens[index][0]) {
									case '+':
										tmp.Add("ADD");
										break;
									case '-':
										tmp.Add("SUB");
										break;
									case '*':
										tmp.Add("MUL");
										break;
									case '/':
										tmp.Add("DIV");
										break;
									case '%':
										tmp.Add("REM");
										break;
									case '<':
										tmp.Add("SAL");
										break;
									case '>':
										tmp.Add("SAR");
										break;
								}
								tmp.Add("(");
								tmp.AddRange(tsr);
								tmp.Add(",");
								tmp.AddRange(tsl);
								tmp.Add(")");
							}
							tmp.Add(")");
							tokens.Clear();
							tokens.AddRange(tmp);
							break;
						} else {
							// A GetMember target becomes SetMember ( object , name. , value ) by
							// dropping GetMember, its '(' and its final ')'; a compound form still
							// reads the old value through the full GetMember call.
							tmp.Add("SetMember");
							tmp.Add("(");
							tmp.AddRange(tsl.GetRange(2, tsl.Count - 3));
							tmp.Add(",");
							if (tokens[index].Length == 1) {
								tmp.AddRange(tsr);
							} else {
								switch (tokens[index][0]) {
									case '+':
										tmp.Add("ADD");
										break;
									case '-':
										tmp.Add("SUB");
										break;
									case '*':
										tmp.Add("MUL");
										break;
									case '/':
										tmp.Add("DIV");
										break;
									case '%':
										tmp.Add("REM");
										break;
									case '<':
										tmp.Add("SAL");
										break;
									case '>':
										tmp.Add("SAR");
										break;
								}
								tmp.Add("(");
								tmp.AddRange(tsr);
								tmp.Add(",");
								tmp.AddRange(tsl);
								tmp.Add(")");
							}
							tmp.Add(")");
							tokens.Clear();
							tokens.AddRange(tmp);
							break;
						}
					}
				}
				// Any assignment token left after the rewrite is rejected. Example: in a += b = c
				// the '=' is not the first assignment token, so it ends up inside the value and
				// raises this error.
				for (int index = 0; index < tokens.Count; index++) {
					if (tokens[index] != string.Empty && op.ContainsKey(tokens[index])) {
						throw new GustFrontException("不正な代入です。");
					}
				}
			}
		}
		/// <summary>
		///     関数呼び出し形式に変換されたトークン列を、スクリプト コマンドに変換して追加します。
		/// </summary>
		/// <param name="tokens">トークン列。</param>
		public void ParseFunc(List<string> tokens) {
			// Scans right to left. A simple argument is loaded when the '(' or ',' before it is
			// reached. At a '(' the group up to its ')' is emitted and collapsed into a null
			// placeholder; inner groups lie further right and so finish first. f ( a , g ( b ) , c
			// ) emits load c, load b, CALL g, load a, CALL f with 3. The two stacks pair each
			// short-circuit start with its end label when these nest.
			Stack<string> andAlsoEnds = new Stack<string>();
			Stack<string> orElseEnds = new Stack<string>();
			if (tokens.Count > 0) {
				// Stripping outer brackets leaves no '(' at index 0, where tokens[i - 1] below
				// would be out of range.
				while (tokens[0] == "(") {
					if (tokens[tokens.Count - 1] == ")") {
						tokens.RemoveAt(tokens.Count - 1);
						tokens.RemoveAt(0);
					} else {
						throw new GustFrontException("内部コンパイラ エラー 0x02 が発生しました。");
					}
				}
			}
			for (int i = tokens.Count - 1; i >= 0; i--) {
				if (tokens[i] == "(") {
					if (tokens[i + 1] != null && tokens[i + 1] != ")") {
						EmitLoad(tokens[i + 1]);
						tokens[i + 1] = null;
					}
					// A "(" after "(" or "," only groups, so it takes no name before it.
					int si = tokens[i - 1] == "(" || tokens[i - 1] == "," ? i : i - 1;
					while (i < tokens.Count) {
						if (tokens[i] == ")") {
							List<string> p = tokens.GetRange(si, i - si + 1);
							tokens.RemoveRange(si, p.Count);
							tokens.Insert(si, null);
							if (Util.CaseInsensitiveEquals(p[0], "ST")) {
								// ST ( target , value ) has loaded the value and then the target,
								// so the last command is the target's load; turning it into the
								// matching store writes the value instead. Only a plain local,
								// argument or global load can be turned this way.
								object at = myLines[myLines.Count - 1].Argument1;
								switch (myLines[myLines.Count - 1].Opcode) {
									case Opcodes.LDL:
										myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STL, at);
										break;
									case Opcodes.LDA:
										myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STA, at);
										break;
									case Opcodes.LDG:
										myLines[myLines.Count - 1] = new ScriptCommand(Opcodes.STG, at);
										break;
									default:
										throw new GustFrontException("変数以外への代入はできません。");
								}
							} else if (p[0] == "&2") {
								// The left side of AndAlso is loaded by now. A nonzero value jumps
								// on to the right side; zero loads the constant 0 as the result
								// and jumps to the end label, which the &1 group marks once the
								// right side is emitted.
								string lblRight = DefineLabel(false); // 右オペランドの評価を始める位置を示すラベル。
								andAlsoEnds.Push(DefineLabel(false));
								Emit(Opcodes.JNZ, lblRight);
								Emit(Opcodes.LDI, "0I00000000");
								Emit(Opcodes.JMP, andAlsoEnds.Peek());
								MarkLabel(lblRight);
							} else if (p[0] == "&1") {
								MarkLabel(andAlsoEnds.Pop());
							} else if (p[0] == "&&") {
								// 短絡演算の外枠は命令を生成しません。
							} else if (p[0] == "|2") {
								// Same shape for OrElse with the test reversed: zero goes on to
								// the right side, nonzero yields 0IFFFFFFFF, all bits set, which
								// RestoreStrings reads as the Int32 -1.
								string lblRight = DefineLabel(false); // 右オペランドの評価を始める位置を示すラベル。
								orElseEnds.Push(DefineLabel(false));
								Emit(Opcodes.JZ, lblRight);
								Emit(Opcodes.LDI, "0IFFFFFFFF");
								Emit(Opcodes.JMP, orElseEnds.Peek());
								MarkLabel(lblRight);
							} else if (p[0] == "|1") {
								MarkLabel(orElseEnds.Pop());
							} else if (p[0] == "||" || p[0] == "(") {
								// 短絡演算の外枠と、式をまとめるだけの括弧は命令を生成しません。
							} else if (Enum.IsDefined(typeof(Opcodes), p[0])) {
								// Names of Opcodes members, such as ADD or NEG written by
								// OpToFunc, become bare instructions; Enum.IsDefined matches them
								// case-sensitively.
								Emit((Opcodes)Enum.Parse(typeof(Opcodes), p[0]));
							} else {
								// Each argument is one placeholder plus one '(' or ',', and the
								// name and ')' add two, so the count is p.Count / 2 - 1: eight
								// tokens give 3, and f ( ) gives 3 / 2 - 1 = 0.
								Emit(Opcodes.CALL, p[0], (p.Count / 2 - 1));
							}
							// Resumes at the placeholder so the scan carries on to its left.
							i = si;
							break;
						}
						i++;
						// Reaching the end means a '(' has no matching ')'.
						if (i == tokens.Count) {
							throw new GustFrontException("内部コンパイラ エラー 0x01 が発生しました。");
						}
					}
				} else if (tokens[i] == "," && tokens[i + 1] != null) {
					EmitLoad(tokens[i + 1]);
					tokens[i + 1] = null;
				}
			}
			// A lone value with no brackets, such as the x in Return x, is loaded here.
			if (tokens.Count > 0 && tokens[0] != null) {
				EmitLoad(tokens[0]);
				tokens[0] = null;
			}
		}
		/// <summary>
		///     式文を解析して、スクリプト コマンドを追加します。
		/// </summary>
		/// <param name="tokens">式文のトークン列。</param>
		/// <param name="lblDo">Do コード生成用の補助ラベル配列のリスト。</param>
		/// <param name="lblFor">For コード生成用の補助ラベル配列のリスト。</param>
		internal void ParseExpression(List<string> tokens, List<string> lblDo, List<string> lblFor) {
			// A Return value is compiled as a value, so any '=' in it is a comparison; RET 1
			// follows with the value loaded.
			if (Util.CaseInsensitiveEquals(tokens[0], "Return")) {	// プロシージャの戻り値があるかもしれないとき。
				tokens.RemoveAt(0);
				if (tokens.Count > 0) {
					Module.ExpandAlias(this, tokens);
					OpToFunc(true, tokens);
					ParseFunc(tokens);
					Emit(Opcodes.RET, 1);
				} else {
					Emit(Opcodes.LDI, null);	// プロシージャに戻り値がなければ明示的に
					Emit(Opcodes.RET, 1);	// null 値を戻すスクリプトを作成します。
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Exit")) {
				// lblDo and lblFor hold the open loops' labels with the innermost last. Its last
				// label is the end; the one before is where Continue goes: the condition of Do
				// While, the test point of a plain Do, the increment of For. Exit or Continue
				// without a second word emits nothing.
				if (tokens.Count > 1) {
					if (Util.CaseInsensitiveEquals(tokens[1], "Do")) {
						Emit(Opcodes.JMP, lblDo[lblDo.Count - 1]);
						return;
					} else if (Util.CaseInsensitiveEquals(tokens[1], "For")) {
						Emit(Opcodes.JMP, lblFor[lblFor.Count - 1]);
						return;
					} else {
						throw new GustFrontException("構文エラー");
					}
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Continue")) {
				if (tokens.Count > 1) {
					if (Util.CaseInsensitiveEquals(tokens[1], "Do")) {
						Emit(Opcodes.JMP, lblDo[lblDo.Count - 2]);
						return;
					} else if (Util.CaseInsensitiveEquals(tokens[1], "For")) {
						Emit(Opcodes.JMP, lblFor[lblFor.Count - 2]);
						return;
					} else {
						throw new GustFrontException("構文エラー");
					}
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "GoTo")) {
				// The jump keeps the source label name; RestoreStrings resolves it to an index.
				Emit(Opcodes.JMP, tokens[1]);
				return;
			} else {
				Module.ExpandAlias(this, tokens);
				OpToFunc(false, tokens);
				ParseFunc(tokens);
				// A statement that does not end in a store leaves a value on the stack, which POP
				// discards. This test relies on STL through STG being one contiguous range in
				// Opcodes.
				if (myLines[myLines.Count - 1].Opcode < Opcodes.STL || Opcodes.STG < myLines[myLines.Count - 1].Opcode) {
					Emit(Opcodes.POP);
				}
			}
		}
		/// <summary>
		///     条件式を解析して、値を読み込むスクリプト コマンドを追加します。
		/// </summary>
		/// <param name="tokens">条件式のトークン列。</param>
		internal void ParseCondition(List<string> tokens) {
			// Leaves the condition's value loaded; If, ElseIf, loop tests, For bounds and Dim
			// initializers all go through here.
			Module.ExpandAlias(this, tokens);
			OpToFunc(true, tokens);
			ParseFunc(tokens);
		}
		/// <summary>
		///     このプロシージャに与えられた行を解析して、スクリプトに変換します。
		/// </summary>
		/// <param name="tokens">各行のトークンのコレクション。</param>
		/// <param name="mode">ブロック構文モードのスタック。</param>
		/// <param name="lblIf">If コード生成用の補助ラベル配列のスタック。</param>
		/// <param name="lblDo">Do コード生成用の補助ラベル配列のリスト。</param>
		/// <param name="lblFor">For コード生成用の補助ラベル配列のリスト。</param>
		/// <param name="varFor">For コード生成用の補助変数配列のリスト。</param>
		public void ParseStatement(List<string> tokens, Stack<ModuleInfo.BlockMode> mode, Stack<string> lblIf, List<string> lblDo, List<string> lblFor, List<string> varFor) {
			if (Util.CaseInsensitiveEquals(tokens[0], "If")) {
				// blocks holds the positions of Then and Else, -1 when absent. Three forms follow:
				// If c Then a Else b on one line, If c Then a on one line, and a block If whose
				// Then is the last token.
				int[] blocks = ModuleInfo.GetIndexes(tokens, "Then", "Else");
				if (blocks[0] != -1) {
					if (blocks[1] != -1) {
						// Code shape: condition, JZ false, then-part, JMP end, false: else-part,
						// end:.
						string lblFalse = DefineLabel(false); // ブロック構文条件が偽の場合に実行が移行すべきラベル。
						string lblEnd = DefineLabel(false); // ブロック構文終端を表すラベル。
						ParseCondition(tokens.GetRange(1, blocks[0] - 1));
						Emit(Opcodes.JZ, lblFalse);
						ParseExpression(tokens.GetRange(blocks[0] + 1, blocks[1] - blocks[0] - 1), lblDo, lblFor);
						Emit(Opcodes.JMP, lblEnd);
						MarkLabel(lblFalse);
						ParseExpression(tokens.GetRange(blocks[1] + 1, tokens.Count - blocks[1] - 1), lblDo, lblFor);
						MarkLabel(lblEnd);
					} else if (blocks[0] < tokens.Count - 1) {
						string lblEnd = DefineLabel(false); // ブロック構文終端を表すラベル。
						ParseCondition(tokens.GetRange(1, blocks[0] - 1));
						Emit(Opcodes.JZ, lblEnd);
						ParseExpression(tokens.GetRange(blocks[0] + 1, tokens.Count - blocks[0] - 1), lblDo, lblFor);
						MarkLabel(lblEnd);
					} else {
						EnterVarBlock();
						string lblEnd = DefineLabel(false);	// If ブロック全体の終端を表すラベル。
						string lblFalse = DefineLabel(false);    // ブロック構文条件が偽の場合に実行が移行すべきラベル。
						ParseCondition(tokens.GetRange(1, blocks[0] - 1));
						Emit(Opcodes.JZ, lblFalse);
						// The stack now holds sentinel, end label and false label, with the false
						// label on top for ElseIf and Else to replace.
						lblIf.Push(null); // End If でラベルの取り出しを止める目印。
						lblIf.Push(lblEnd);
						lblIf.Push(lblFalse);
						mode.Push(ModuleInfo.BlockMode.If);
					}
				} else {
					throw new GustFrontException("構文エラー");
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "ElseIf")) {
				// Closing the previous branch's scope here and opening a new one after gives each
				// branch its own locals.
				LeaveVarBlock();
				if (mode.Peek() == ModuleInfo.BlockMode.If) {
					int[] idx = ModuleInfo.GetIndexes(tokens, "Then");
					if (idx[0] != -1) {
						// The previous branch jumps to the If's end, which sits under the popped
						// false label; that label is placed here so a failed test falls into this
						// condition, whose own failure goes to the new label.
						string prvLabel = lblIf.Pop(); // 置き換えられるべきラベル。
						string nxtLabel = DefineLabel(false); // ElseIf ブロックの終端位置を示すラベル。
						Emit(Opcodes.JMP, lblIf.Peek());
						MarkLabel(prvLabel);
						ParseCondition(tokens.GetRange(1, idx[0] - 1));
						Emit(Opcodes.JZ, nxtLabel);
						lblIf.Push(nxtLabel);
					} else {
						throw new GustFrontException("構文エラー");
					}
				} else {
					throw new GustFrontException("構文エラー");
				}
				EnterVarBlock();
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Else")) {
				LeaveVarBlock();
				if (mode.Peek() == ModuleInfo.BlockMode.If) {
					// Else has no test: the previous branch jumps to the end and its false label
					// is placed here, leaving the end label on top of lblIf.
					string prvLabel = lblIf.Pop(); // 置き換えられるべきラベル。
					Emit(Opcodes.JMP, lblIf.Peek());
					MarkLabel(prvLabel);
				} else {
					throw new GustFrontException("構文エラー");
				}
				EnterVarBlock();
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Do")) {
				EnterVarBlock();
				if (tokens.Count > 1) {
					// Code shape: inn: condition, JZ end, body, then Loop emits JMP inn and marks
					// end. The label is marked before the condition so each pass tests it again.
					string lblInn = DefineLabel(true); // Do ブロック構文実行位置を示すラベル。
					string lblEnd = DefineLabel(false); // Do ブロック構文終端位置を示すラベル。
					if (Util.CaseInsensitiveEquals(tokens[1], "While")) {
						ParseCondition(tokens.GetRange(2, tokens.Count - 2));
					} else {
						throw new GustFrontException("構文エラー");
					}
					Emit(Opcodes.JZ, lblEnd);
					lblDo.Add(lblInn);
					lblDo.Add(lblEnd);
					mode.Push(ModuleInfo.BlockMode.DoWhile);
				} else {
					// A plain Do keeps three labels: the start, marked now, the point where Loop
					// tests, and the end.
					lblDo.Add(DefineLabel(true));
					lblDo.Add(DefineLabel(false));
					lblDo.Add(DefineLabel(false));
					mode.Push(ModuleInfo.BlockMode.Do);
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Loop")) {
				// Loop pops the mode and its labels, and LeaveVarBlock then closes the scope
				// opened by Do.
				if (mode.Peek() == ModuleInfo.BlockMode.DoWhile) {
					Emit(Opcodes.JMP, lblDo[lblDo.Count - 2]);
					MarkLabel(lblDo[lblDo.Count - 1]);
					lblDo.RemoveRange(lblDo.Count - 2, 2);
					mode.Pop();
				} else if (mode.Peek() == ModuleInfo.BlockMode.Do) {
					MarkLabel(lblDo[lblDo.Count - 2]);
					if (tokens.Count > 1) {
						if (Util.CaseInsensitiveEquals(tokens[1], "While")) {
							ParseCondition(tokens.GetRange(2, tokens.Count - 2));
							// Loop While jumps back while the condition is nonzero; a bare Loop
							// always jumps back.
							Emit(Opcodes.JNZ, lblDo[lblDo.Count - 3]);
						} else {
							throw new GustFrontException("構文エラー");
						}
					} else {
						Emit(Opcodes.JMP, lblDo[lblDo.Count - 3]);
					}
					MarkLabel(lblDo[lblDo.Count - 1]);
					lblDo.RemoveRange(lblDo.Count - 3, 3);
					mode.Pop();
				} else {
					throw new GustFrontException("構文エラー");
				}
				LeaveVarBlock();
			} else if (Util.CaseInsensitiveEquals(tokens[0], "For")) {
				// Expects For v = start To limit with an optional Step. Two extra locals hold the
				// limit and step, named @F plus the varFor count at the time, so nested loops
				// differ: an outer loop uses i, @F1, @F2 and an inner one j, @F4, @F5.
				EnterVarBlock();
				mode.Push(ModuleInfo.BlockMode.For);
				if (tokens.Count > 5) {
					varFor.Add(tokens[1]);
					// A newly declared v lives in the loop's block and goes out of scope at Next.
					if (!IsValue(tokens[1])) {
						DeclareLocal(tokens[1]);
					}
					if (Util.CaseInsensitiveEquals(tokens[2], "=")) {
						int idxLoopC = ModuleInfo.GetIndexes(tokens, "To", "Step")[0];
						int idxLoopS = ModuleInfo.GetIndexes(tokens, "To", "Step")[1];
						// To must sit at index 4 or later so the start expression has at least one
						// token.
						if (idxLoopC >= 4) {
							varFor.Add("@F" + varFor.Count.ToString());
							DeclareLocal(varFor[varFor.Count - 1]);
							varFor.Add("@F" + varFor.Count.ToString());
							DeclareLocal(varFor[varFor.Count - 1]);
							// Limit and step are evaluated once, before the start value; without
							// Step the step is 0I01000000, which RestoreStrings reads as 1.
							if (idxLoopS != -1) {
								ParseCondition(tokens.GetRange(idxLoopC + 1, idxLoopS - idxLoopC - 1));
								EmitStore(varFor[varFor.Count - 2]);
								ParseCondition(tokens.GetRange(idxLoopS + 1, tokens.Count - idxLoopS - 1));
								EmitStore(varFor[varFor.Count - 1]);
							} else {
								ParseCondition(tokens.GetRange(idxLoopC + 1, tokens.Count - idxLoopC - 1));
								EmitStore(varFor[varFor.Count - 2]);
								Emit(Opcodes.LDI, "0I01000000");
								EmitStore(varFor[varFor.Count - 1]);
							}
							// The start value goes into v last, and the top label is marked after
							// it so each pass re-enters at the test.
							ParseCondition(tokens.GetRange(3, idxLoopC - 3));
							EmitStore(varFor[varFor.Count - 3]);
							lblFor.Add(DefineLabel(true));
							lblFor.Add(DefineLabel(false));
							lblFor.Add(DefineLabel(false));
							if (idxLoopS != -1) {
								// With Step the test is (step >> 31) XOR v <= (step >> 31) XOR
								// limit, the shift count 0I1F000000 being read as 31. If SAR
								// shifts arithmetically, a non-negative step gives 0 and the test
								// stays v <= limit; a negative one gives -1, the XOR flips every
								// bit, and the test acts as v >= limit. Example: step -1, v 5,
								// limit 1 gives -6 <= -2, so the loop runs.
								EmitLoad(varFor[varFor.Count - 1]);
								Emit(Opcodes.LDI, "0I1F000000");
								Emit(Opcodes.SAR);
								EmitLoad(varFor[varFor.Count - 3]);
								Emit(Opcodes.XOR);
								EmitLoad(varFor[varFor.Count - 1]);
								Emit(Opcodes.LDI, "0I1F000000");
								Emit(Opcodes.SAR);
								EmitLoad(varFor[varFor.Count - 2]);
								Emit(Opcodes.XOR);
							} else {
								EmitLoad(varFor[varFor.Count - 3]);
								EmitLoad(varFor[varFor.Count - 2]);
							}
							Emit(Opcodes.LE);
							Emit(Opcodes.JZ, lblFor[lblFor.Count - 1]);
						} else {
							throw new GustFrontException("構文エラー");
						}
					} else {
						throw new GustFrontException("構文エラー");
					}
				} else {
					throw new GustFrontException("構文エラー");
				}
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Next")) {
				if (mode.Pop() == ModuleInfo.BlockMode.For) {
					// Code shape at Next: next: v = v + step, JMP top, end:. Continue For lands on
					// the increment, Exit For past the jump back.
					MarkLabel(lblFor[lblFor.Count - 2]);
					EmitLoad(varFor[varFor.Count - 3]);
					EmitLoad(varFor[varFor.Count - 1]);
					Emit(Opcodes.ADD);
					EmitStore(varFor[varFor.Count - 3]);
					Emit(Opcodes.JMP, lblFor[lblFor.Count - 3]);
					MarkLabel(lblFor[lblFor.Count - 1]);
					lblFor.RemoveRange(lblFor.Count - 3, 3);
					// Drops the loop variable and its two extra locals from varFor; their slots
					// stay reserved.
					varFor.RemoveRange(varFor.Count - 3, 3);
				} else {
					throw new GustFrontException("構文エラー");
				}
				LeaveVarBlock();
			} else if (Util.CaseInsensitiveEquals(tokens[0], "Dim")) {
				if (tokens.Count > 1) {
					// The initializer is compiled before the name is declared, so it cannot refer
					// to the new local. Dim name alone only reserves a slot, and tokens after the
					// name are ignored unless the third is '='.
					if (tokens.Count > 2 && Util.CaseInsensitiveEquals(tokens[2], "=")) {
						if (tokens.Count > 3) {
							ParseCondition(tokens.GetRange(3, tokens.Count - 3));
							DeclareLocal(tokens[1]);
							EmitStore(tokens[1]);
						} else {
							throw new GustFrontException("構文エラー");
						}
					} else {
						DeclareLocal(tokens[1]);
					}
				} else {
					throw new GustFrontException("構文エラー");
				}
			} else { // それ以外は式文として解析します。
				// OpToFunc and ParseFunc rewrite the list in place; passing a copy leaves the
				// caller's list intact.
				ParseExpression(tokens.GetRange(0, tokens.Count), lblDo, lblFor);
			}
		}
	}
}
