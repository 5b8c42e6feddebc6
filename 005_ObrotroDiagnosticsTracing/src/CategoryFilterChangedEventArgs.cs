using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Carries the category filter before and after a change (TraceModule.CategoryFilterChanged).
    /// </summary>
    public class CategoryFilterChangedEventArgs : EventArgs
    {
        public CategoryFilterChangedEventArgs(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
        {
            OldCategoryFilter = oldCategoryFilter;
            NewCategoryFilter = newCategoryFilter;
        }

        public TraceCategoryIds OldCategoryFilter { get; }

        public TraceCategoryIds NewCategoryFilter { get; }
    }
}
