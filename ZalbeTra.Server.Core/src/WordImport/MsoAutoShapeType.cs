/*
 * Values 1 to 123 run without gaps, so a number read from a shape record can be cast straight to a
 * member. Casting an int to an enum in C# does not throw, so a number outside this range gives an
 * unnamed value rather than an error.
 */
namespace ZalbeTra.Server.Core.WordImport;

/// <summary>Shape kinds that <see cref="OfficeAutoShape"/> draws; the number is what the converter writes into the shape record (index 5).</summary>
public enum MsoAutoShapeType
{
    /// <summary>
    /// The number stored in a shape record is the member's value, so these values must not change.
    /// Renumbering or inserting a member would make saved records draw a different shape.
    /// </summary>
    Rectangle = 1, RoundRect = 2, Ellispe = 3, Diamond = 4, Triangle = 5, RightTriangle = 6, Parallelogram = 7, Trapezoid = 8,
    Hexagon = 9, Octagon = 10, Plus = 11, Star5 = 12, Rightarrow = 13, Pentagon = 14, Cube = 15, Arc = 16,
    Plaque = 17, Cylinder = 18, Wheel = 19, Forbidden = 20, BlockArc = 21, Heart = 22, LightningBolt = 23, Sun = 24,
    Moon = 25, BracketPair = 26, BracePair = 27, LeftBracket = 28, RightBracket = 29, LeftBrace = 30, RightBrace = 31, Leftarrow = 32,
    Uparrow = 33, Downarrow = 34, LeftrightArrow = 35, UpdownArrow = 36, QuadArrow = 37, LeftRightUpArrow = 38, BentArrow = 39, Uturnarrow = 40,
    LeftupArrow = 41, BentUparrow = 42, Curvedrightarrow = 43, CUrvedleftarrow = 44, CUrvedUparrow = 45, Curveddownarrow = 46, StripedRightarrow = 47, NotchedRightarrow = 48,
    PentagonArrow = 49, Chevron = 50, CalloutRightArrow = 51, CalloutLeftArrow = 52, CalloutUpArrow = 53, CalloutDownArrow = 54, CalloutLeftrightArrow = 55, CalloutQuadArrow = 56,
    /// <summary>
    /// The FlowChart members take the continuous values 59 to 86.
    /// </summary>
    Circular = 57, CircularLeftArrow = 58, FlowChartProcess = 59, FlowChartAlternateProcess = 60, FlowChartDecision = 61, FlowChartInputOutput = 62, FlowChartPredefinedProcess = 63, FlowChartInternalStorage = 64,
    FlowChartDocument = 65, FlowChartMultidocument = 66, FlowChartTerminator = 67, FlowChartPreparation = 68, FlowChartManualInput = 69, FlowChartManualOperation = 70, FlowChartConnector = 71, FlowChartOffpageConnector = 72,
    FlowChartPunchedCard = 73, FlowChartPunchedTape = 74, FlowChartSummingJunction = 75, FlowChartOr = 76, FlowChartCollate = 77, FlowChartSort = 78, FlowChartExtract = 79, FlowChartMerge = 80,
    FlowChartStoredData = 81, FlowChartDelay = 82, FlowChartSequentialAccessStorage = 83, FlowChartMagneticDisk = 84, FlowChartDirectAccessStorage = 85, FlowChartDisplay = 86, Explosion1 = 87, Explosion2 = 88,
    /// <summary>
    /// Star4 through Star7 (89 to 91) sit apart from Star5, which is 12.
    /// </summary>
    Star4 = 89, Star6 = 90, Star7 = 91, Cloud = 92, Decagon = 93, Heptagon = 94, Dodecagon = 95, DiagStripe = 96,
    Pie = 97, Chord = 98, TearDrop = 99, Frame = 100, HalfFrame = 101, LShape = 102, FoldedCorner = 103, BevelRect = 104,
    SmileyFace = 105, Cone = 106, Pyramid = 107, Tetrahedron = 108, CutRight = 109, CutTopBottom = 110, CutDiagonalTopBottom = 111, RoundRight = 112,
    RoundTopBottom = 113, RoundDiagonalTopBottom = 114, RoundLeftCutRight = 115, MathPlus = 116, MathMinus = 117, MathMultiply = 118, MathDivide = 119, MathEqual = 120,
    /// <summary>
    /// BentConnector2 (123) is the highest value; a new shape must take 124 or above to keep
    /// existing numbers intact.
    /// </summary>
    MathNotEqual = 121, StraightConnector1 = 122, BentConnector2 = 123,
}
