namespace TALTALOR.Common.Equipment
{
    /// <summary>The tool models. The stage of every series but Vega moves in polar form (R, Rz).</summary>
    public enum MachineSeries
    {
        AL101e,
        AL201,
        Aligner,
        Carina,
        DREAM,
        Euro300,
        JC200,
        JCPro,
        JCSystem,
        ThreeD,
        Vega
    }

    /// <summary>The metrology units; each has its own camera.</summary>
    public enum MetroUnitType
    {
        MetroProbeUnitA,
        MetroProbeUnitB
    }

    /// <summary>Stage axes. R is the radial axis; on the stage it reads and moves as Y.</summary>
    public enum Axis
    {
        X,
        Y,
        Z,
        Rz,
        R
    }

    /// <summary>What a camera image is grabbed for.</summary>
    public enum ImageUsage
    {
        Search,
        WaferStage
    }

    /// <summary>Alignment error codes; the number leads the error text of a failed response.</summary>
    public enum AlignmentResult
    {
        UserManua = 7001,
        ErrorOccurred = 7002,
        AxisAlignmentFailed = 7003,
        WaferMapTrainingFailed = 7004
    }
}
