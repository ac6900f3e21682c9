namespace TALTALOR.RecipeManager.RecipeRepository
{
    /// <summary>Film recipe data.</summary>
    public static class Film
    {
        /// <summary>A test pad's measured offset in one cell.</summary>
        public class MarkOffset
        {
            public long TemplateMarkId { get; set; }
            public string TemplateMarkName { get; set; }
            /// <summary>Cell Id.</summary>
            public long CellId { get; set; }
            /// <summary>Cell "row,col".</summary>
            public string CellSeq { get; set; }
            public OffsetXY Offset { get; set; } = new OffsetXY();
        }

        /// <summary>An X, Y offset, mm.</summary>
        public class OffsetXY
        {
            public double X { get; set; }
            public double Y { get; set; }
        }
    }
}
