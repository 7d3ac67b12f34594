/*
 * Builds lookup tables between each case of the Lookahead union and its string and index, then
 * publishes them into static fields of ArrowsAnalysisVM, raising its initStage after each
 * assignment.
 */
namespace Da.Startup.Arrows;

internal static class View
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static int init;

    static View()
    {
        System.Collections.Generic.List<Da.Arrows.Core.Lookahead> lookaheads = new System.Collections.Generic.List<Da.Arrows.Core.Lookahead>();
        System.Collections.Generic.Dictionary<Da.Arrows.Core.Lookahead, string> lookaheadToString =
            new System.Collections.Generic.Dictionary<Da.Arrows.Core.Lookahead, string>(
                System.Collections.Generic.
                    EqualityComparer<Da.Arrows.Core.Lookahead>.
                    Default);
        System.Collections.Generic.Dictionary<Da.Arrows.Core.Lookahead, int> lookaheadToIndex =
            new System.Collections.Generic.Dictionary<Da.Arrows.Core.Lookahead, int>(
                System.Collections.Generic.
                    EqualityComparer<Da.Arrows.Core.Lookahead>.
                    Default);
        Da.Arrows.Core.Lookahead[] allCases =
            Da.UtilFsCandidates.SimpleUnionCaseReflection.
                AllCases<Da.Arrows.Core.Lookahead>();
        // Each reflected case is handed with its position to RegisterLookahead, which receives all
        // three collections to fill.
        Microsoft.FSharp.Collections.SeqModule.
            IterateIndexed<Da.Arrows.Core.Lookahead>(
            new global::Da.Arrows.View.RegisterLookahead(lookaheads, lookaheadToString, lookaheadToIndex), allCases);
        // The published index table comes from the list RegisterLookahead filled, not from the
        // reflected array itself.
        allCases = lookaheads.ToArray();
        global::Da.Arrows.View.ArrowsAnalysisVM.lookaheadToString = lookaheadToString;
        // initStage is set to each stage just after that stage's field is assigned, so 13 means
        // all three tables are in place.
        global::Da.Arrows.View.ArrowsAnalysisVM.initStage = 11;
        global::Da.Arrows.View.ArrowsAnalysisVM.lookaheadToIndex = lookaheadToIndex;
        global::Da.Arrows.View.ArrowsAnalysisVM.initStage = 12;
        global::Da.Arrows.View.ArrowsAnalysisVM.indexToLookahead = allCases;
        global::Da.Arrows.View.ArrowsAnalysisVM.initStage = 13;
    }
}
