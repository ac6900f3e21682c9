using System.Collections.ObjectModel;
using PatternRecognitionLibrary;

namespace TALTALOR.RecipeManager.RecipeRepository
{
    /// <summary>Pattern-recognition algorithms.</summary>
    public enum AlgoType
    {
        Pattern1Accur,
        Pattern3SuperPrecise
    }

    /// <summary>When match images are saved.</summary>
    public enum ImageSaveOption
    {
        OnlyFailSave = 0,
        AllSave
    }

    /// <summary>The cell corner a mark's offset is measured from.</summary>
    public enum PositionTypeEnum
    {
        LEFT_TOP,
        LEFT_BOTTON,
        RIGHT_TOP,
        RIGHT_BOTTON
    }

    /// <summary>Pattern-recognition parameters of a mark.</summary>
    public class AlgoParameter
    {
        /// <summary>Side of the search square in pixels; 0 searches the whole image.</summary>
        public int AlignRangeX { get; set; }
        public double Greediness { get; set; }
        public int FeatureNo { get; set; }
        public double LowThreshHold { get; set; }
        public double HighThreshHold { get; set; }
        public double ScoreLimit { get; set; }
        public double WeightFactor { get; set; }
        public AlgoType AlgoType { get; set; }
        public int PyramidLevel { get; set; }
        public int BlurSize { get; set; }
        public double TemplatePinholeD { get; set; }
        public double TemplatePinholeX { get; set; }
        public double TemplatePinholeY { get; set; }
        public bool PHash { get; set; }
    }

    /// <summary>A recipe mark: its template image, where it sits and how it is searched.</summary>
    public class TemplateMark
    {
        public long Id { get; set; }
        public string MarkName { get; set; }

        /// <summary>Wafer position of the mark, mm.</summary>
        public double RefPosX { get; set; }
        public double RefPosY { get; set; }
        /// <summary>Wafer rotation, degrees, at which the template was taught.</summary>
        public double Angle { get; set; }

        /// <summary>Template image, 8-bit grey row by row (base64 in JSON).</summary>
        public byte[] TemplateData { get; set; }
        public int MarkWidth { get; set; }
        public int MarkHeight { get; set; }
        public ObservableCollection<OutputFeature> FeatureList { get; set; } = new ObservableCollection<OutputFeature>();
        public ObservableCollection<OutputFeature> FeatureListPyr { get; set; } = new ObservableCollection<OutputFeature>();
        public AlgoParameter AlgoParameter { get; set; } = new AlgoParameter();
        public ImageSaveOption ImageSaveOption { get; set; }

        /// <summary>Spiral search: step length (mm) and number of steps.</summary>
        public double PRSearchStepSize { get; set; }
        public int PRSearchStep { get; set; }

        /// <summary>Cell of the mark in the wafer map.</summary>
        public int MarkCol { get; set; }
        public int MarkRow { get; set; }
        /// <summary>Offset (mm) from the cell corner given by PositionType.</summary>
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public PositionTypeEnum PositionType { get; set; }
    }
}
