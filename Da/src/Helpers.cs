using Drarotro;

namespace Da
{
    /// <summary>Small helpers that several parts of the program share (an F# module).</summary>
    public static partial class Helpers
    {
        /// <summary>The usual abbreviation of a relationship type: FS, SS, FF or SF.</summary>
        public static string printRelTypeAbbrev(RelationshipType relType)
        {
            switch (relType)
            {
                case RelationshipType.StartStart: return "SS";
                case RelationshipType.FinishFinish: return "FF";
                case RelationshipType.StartFinish: return "SF";
                default: return "FS";
            }
        }
    }
}
