using System;

namespace Annotations
{
    /// <summary>
    /// One page of the network view's delay callouts: a title and the callouts' lines, as the
    /// annotation pager shows them.
    /// </summary>
    [Serializable]
    public sealed class AnnotationPage
    {
        public AnnotationPage(string title, string[] lines)
        {
            this.title = title;
            this.lines = lines;
        }

        public string title { get; }
        public string[] lines { get; }
    }

    /// <summary>The network view's callouts: whether they show, their pages and the page shown.</summary>
    [Serializable]
    public sealed class AnnotationState
    {
        public AnnotationState(bool showDelayAnnotations, AnnotationPage[] pages, int pageIndex)
        {
            this.showDelayAnnotations = showDelayAnnotations;
            this.pages = pages;
            this.pageIndex = pageIndex;
        }

        public bool showDelayAnnotations { get; }
        public AnnotationPage[] pages { get; }
        public int pageIndex { get; }
    }
}
