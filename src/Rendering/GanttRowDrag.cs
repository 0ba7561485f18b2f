/*
 * Works out where a Gantt row lands when dragged vertically. Rows are kept as a list of row
 * indices in slot order. RowAfterDrag finds the grabbed row's slot, SlotAfterDrag moves it by the
 * drag measured in slot heights, and the row at the new slot is returned. FormatRows and ParseRows
 * carry that slot order as comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bririto.Addin.Rendering
{
    public static class GanttRowDrag
    {
        /// <summary>
        /// Adds the drag, rounded to whole slot heights with halves away from zero, to the grab
        /// slot and clamps the result to 0..slotCount-1. Grab 2 with -50 points and 20-point slots
        /// gives -2.5, which rounds to -3 and clamps to 0. Zero slots give 0, and a bad height or
        /// non-finite drag keeps the clamped grab slot.
        /// </summary>
        public static int SlotAfterDrag(int grabSlot, double deltaPoints, double slotHeightPoints, int slotCount)
        {
            if (slotCount <= 0)
            {
                return 0;
            }
            int lastSlot = slotCount - 1;
            if (slotHeightPoints <= 0.0 || double.IsNaN(deltaPoints) || double.IsInfinity(deltaPoints))
            {
                return Clamp(grabSlot, lastSlot);
            }
            double slotDelta = deltaPoints / slotHeightPoints;
            // A drag longer than the whole list ends at an edge here, which also keeps the int
            // cast below from overflowing.
            if (slotDelta >= lastSlot + 1)
            {
                return lastSlot;
            }
            if (slotDelta <= -(lastSlot + 1))
            {
                return 0;
            }
            return Clamp(grabSlot + (int)Math.Round(slotDelta, MidpointRounding.AwayFromZero), lastSlot);
        }

        public static int RowAfterDrag(IList<int> rowsInSlotOrder, int grabRow, double deltaPoints, double slotHeightPoints)
        {
            if (rowsInSlotOrder == null || rowsInSlotOrder.Count == 0)
            {
                return grabRow;
            }
            // IndexOf uses the first match, so for a duplicated row the first slot counts; a row
            // not in the list is returned unchanged.
            int grabSlot = rowsInSlotOrder.IndexOf(grabRow);
            if (grabSlot < 0)
            {
                return grabRow;
            }
            return rowsInSlotOrder[SlotAfterDrag(grabSlot, deltaPoints, slotHeightPoints, rowsInSlotOrder.Count)];
        }

        public static string FormatRows(IList<int> rowsInSlotOrder)
        {
            if (rowsInSlotOrder == null || rowsInSlotOrder.Count == 0)
            {
                return string.Empty;
            }
            string[] parts = new string[rowsInSlotOrder.Count];
            for (int i = 0; i < rowsInSlotOrder.Count; i++)
            {
                parts[i] = rowsInSlotOrder[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Parses FormatRows text, trimming spaces around each number. One bad or empty part
        /// empties the whole result, and blank input also gives an empty list.
        /// </summary>
        public static List<int> ParseRows(string tag)
        {
            List<int> rows = new List<int>();
            if (string.IsNullOrWhiteSpace(tag))
            {
                return rows;
            }
            int row;
            foreach (string part in tag.Split(','))
            {
                if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out row))
                {
                    rows.Clear();
                    return rows;
                }
                rows.Add(row);
            }
            return rows;
        }

        private static int Clamp(int value, int last)
        {
            if (value < 0)
            {
                return 0;
            }
            if (value <= last)
            {
                return value;
            }
            return last;
        }
    }
}
