// Stands in for Excel's Range (Microsoft.Office.Interop.Excel), which can't be had here:
// a block of cell values with only the members that the add-in calls.
namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        private enum View { Cells, Rows, Columns }

        private readonly object[,] values;
        private readonly int top;
        private readonly int left;
        private readonly int rowCount;
        private readonly int columnCount;
        private readonly View view;

        // The cells, rows first, from the sheet's top-left corner
        public Range(object[,] values) : this(values, 0, 0, values.GetLength(0), values.GetLength(1), View.Cells)
        {
        }

        private Range(object[,] values, int top, int left, int rowCount, int columnCount, View view)
        {
            this.values = values;
            this.top = top;
            this.left = left;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
            this.view = view;
        }

        public Range Cells => As(View.Cells);

        public Range Rows => As(View.Rows);

        public Range Columns => As(View.Columns);

        public int Count => view == View.Rows ? rowCount : view == View.Columns ? columnCount : rowCount * columnCount;

        // 1-based, from the range's top-left cell
        public Range this[int row, int column] => new Range(values, top + row - 1, left + column - 1, 1, 1, View.Cells);

        // The index-th row on Rows, the index-th column on Columns
        public Range this[int index] => view == View.Columns
            ? new Range(values, top, left + index - 1, rowCount, 1, View.Cells)
            : new Range(values, top + index - 1, left, 1, columnCount, View.Cells);

        public object Value2 => values[top, left];

        private Range As(View newView)
        {
            return new Range(values, top, left, rowCount, columnCount, newView);
        }
    }
}
