using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TALTALOR.RecipeManager.RecipeRepository
{
    /// <summary>The role of a cell in the wafer map; 0 means not selected.</summary>
    public enum CellStatus
    {
        Dies = 1,
        Target = 2
    }

    /// <summary>One cell (die) of the wafer map, with its trained offset.</summary>
    public class Cell
    {
        private string mCellId;

        public long Id { get; set; }
        public CellStatus CellStatus { get; set; }
        public int CellRow { get; set; }
        public int CellCol { get; set; }

        /// <summary>"row,col"; built from CellRow and CellCol unless set.</summary>
        public string CellId
        {
            get { return mCellId ?? (CellRow + "," + CellCol); }
            set { mCellId = value; }
        }

        /// <summary>Nominal cell position, mm.</summary>
        public double CellX { get; set; }
        public double CellY { get; set; }
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        /// <summary>Trained offset of the cell (measured - nominal), mm, and its match score.</summary>
        public double Celldx { get; set; }
        public double Celldy { get; set; }
        public double Score { get; set; }
    }

    /// <summary>A set of cells.</summary>
    public class CellGroup
    {
        public ObservableCollection<Cell> Cells { get; set; } = new ObservableCollection<Cell>();
    }

    /// <summary>The wafer map: the selected cells, the mapped cells and the mark they were trained on.</summary>
    public class WaferMap
    {
        public CellGroup SelectCell { get; set; } = new CellGroup();
        public CellGroup CellCollection { get; set; } = new CellGroup();
        public TemplateMark TrainingMark { get; set; }
    }

    /// <summary>The test-pad marks of a pattern.</summary>
    public class PattenMessage
    {
        public ObservableCollection<TemplateMark> TestPadMarks { get; set; } = new ObservableCollection<TemplateMark>();
    }

    /// <summary>Per-sample offsets of one point over several training passes.</summary>
    public class PointInfo
    {
        public List<double> Dx { get; set; } = new List<double>();
        public List<double> Dy { get; set; } = new List<double>();
        public List<double> Score { get; set; } = new List<double>();
    }

    /// <summary>A 2-D point or offset and whether it holds a value.</summary>
    public class PointVector
    {
        public double x;
        public double y;
        public bool valid;

        public PointVector()
        {
        }

        public PointVector(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
