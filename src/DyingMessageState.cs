/*
 * Tracks which source tokens sit in which dots of up to eight six-dot cells. A token is first
 * picked into Held and then placed into an empty dot, which records its address for undo. Back
 * drops a held token if there is one, and otherwise clears the newest placement. Masks turns the
 * grid into the bit form that the answer check compares.
 */
using System;
using System.Collections.Generic;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class DyingMessageState
    {
        internal const int MaximumCells = 8;
        private readonly List<int[]> _cells = new List<int[]>(); private readonly List<int> _undo = new List<int>();
        /// <summary>
        /// Held is -1 when no token is in hand, and empty dots also hold -1.
        /// </summary>
        internal readonly int SourceCount; internal int Held = -1;
        internal int CellCount { get { return _cells.Count; } }
        /// <summary>
        /// A new state always starts with one empty cell.
        /// </summary>
        internal DyingMessageState(int sourceCount) { if (sourceCount < 1) throw new ArgumentOutOfRangeException("sourceCount"); SourceCount = sourceCount; AddCell(); }
        internal int At(int cell, int dot) { return _cells[cell][dot]; }
        internal bool Used(int token) { foreach (int[] cell in _cells) foreach (int v in cell) if (v == token) return true; return false; }
        /// <summary>
        /// A token may appear only once in the whole grid, and only one can be held at a time.
        /// </summary>
        internal bool Pick(int token) { if (token < 0 || token >= SourceCount || Held >= 0 || Used(token)) return false; Held = token; return true; }
        /// <summary>
        /// Addresses are cell * 6 + dot, so cell 2, dot 4 is stored as 16.
        /// </summary>
        internal bool Place(int cell, int dot) { if (cell < 0 || cell >= CellCount || dot < 0 || dot >= 6 || Held < 0 || At(cell, dot) >= 0) return false; _cells[cell][dot] = Held; Held = -1; _undo.Add(cell * 6 + dot); return true; }
        internal bool Remove(int cell, int dot) { if (Held >= 0 || At(cell, dot) < 0) return false; _cells[cell][dot] = -1; _undo.Remove(cell * 6 + dot); return true; }
        internal bool Back() { if (Held >= 0) { Held = -1; return true; } if (_undo.Count == 0) return false; int address = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1); _cells[address / 6][address % 6] = -1; return true; }
        internal bool AddCell() { if (CellCount >= MaximumCells) return false; _cells.Add(new[] { -1, -1, -1, -1, -1, -1 }); return true; }
        /// <summary>
        /// Undo entries for the dropped cell are purged so that Back never addresses a cell that no
        /// longer exists.
        /// </summary>
        internal bool RemoveLastCell() { if (CellCount <= 1) return false; int last = CellCount - 1; _cells.RemoveAt(last); _undo.RemoveAll(address => address / 6 == last); return true; }
        internal int[] Masks() { int[] result = new int[CellCount]; for (int c = 0; c < CellCount; c++) for (int d = 0; d < 6; d++) if (At(c, d) >= 0) result[c] |= 1 << d; return result; }
    }
}
