/*
 * Values are implicit and sequential, so each binary operator's _L, _A, _G and _I variants sit at
 * offsets 1 to 4 from it (ADD is 20 and ADD_I is 24). Inserting or reordering a member shifts
 * every later value.
 */
namespace GustFront
{
    /// <summary>
    /// スクリプト コマンドのオペコードを表します。
    /// 二項演算子の直後には、ローカル変数 (_L)、引数 (_A)、グローバル変数 (_G)、即値 (_I)
    /// を右オペランドとする融合命令がこの順に並びます。
    /// </summary>
    internal enum Opcodes
    {
        /// <summary>
        /// In the tests, SRC_OR marks the start of a source line and carries the line number as the
        /// first element of its Argument2 array.
        /// </summary>
        NOP, SRC_OR,
        LDI, LDL, LDA, LDG,
        STL, STA, STG,
        POP, JMP, JZ, JNZ, CALL, RET,
        NEG, NOT, AND, OR, XOR,
        ADD, ADD_L, ADD_A, ADD_G, ADD_I,
        SUB, SUB_L, SUB_A, SUB_G, SUB_I,
        MUL, MUL_L, MUL_A, MUL_G, MUL_I,
        DIV, DIV_L, DIV_A, DIV_G, DIV_I,
        REM, REM_L, REM_A, REM_G, REM_I,
        SAL, SAL_L, SAL_A, SAL_G, SAL_I,
        SAR, SAR_L, SAR_A, SAR_G, SAR_I,
        EQ, EQ_L, EQ_A, EQ_G, EQ_I,
        NE, NE_L, NE_A, NE_G, NE_I,
        LT, LT_L, LT_A, LT_G, LT_I,
        GT, GT_L, GT_A, GT_G, GT_I,
        LE, LE_L, LE_A, LE_G, LE_I,
        GE, GE_L, GE_A, GE_G, GE_I,
    }
}
