namespace LANNOLOR.Services.Spreadsheets
{
    /// <summary>
    /// A cell of a spreadsheet, given by its 0-based row and column.
    /// </summary>
    public class Cell
    {
        /// <summary>
        /// Creates the cell at <paramref name="row"/>, <paramref name="col"/>.
        /// </summary>
        /// <param name="row">0-based row.</param>
        /// <param name="col">0-based column.</param>
        public Cell(int row, int col)
        {
            Row = row;
            Col = col;
        }

        /// <summary>
        /// 0-based row of the cell.
        /// </summary>
        public int Row { get; }

        /// <summary>
        /// 0-based column of the cell.
        /// </summary>
        public int Col { get; }
    }
}
