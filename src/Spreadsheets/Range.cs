namespace LANNOLOR.Services.Spreadsheets
{
    /// <summary>
    /// A rectangular range of cells, from its upper-left to its lower-right cell.
    /// </summary>
    public class Range
    {
        /// <summary>
        /// Creates the range from <paramref name="upperLeft"/> to <paramref name="lowerRight"/>.
        /// </summary>
        /// <param name="upperLeft">Upper-left cell of the range.</param>
        /// <param name="lowerRight">Lower-right cell of the range.</param>
        public Range(Cell upperLeft, Cell lowerRight)
        {
            UpperLeft = upperLeft;
            LowerRight = lowerRight;
        }

        /// <summary>
        /// Upper-left cell of the range.
        /// </summary>
        public Cell UpperLeft { get; }

        /// <summary>
        /// Lower-right cell of the range.
        /// </summary>
        public Cell LowerRight { get; }
    }
}
