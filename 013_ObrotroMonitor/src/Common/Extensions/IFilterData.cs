namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// This interface supports setting/getting the comparison type, field, field type and value.
    /// </summary>
    public interface IFilterData
    {
        /// <summary>
        /// This property specifies the comparison type between the field and value to filter.
        /// Eg. IS, IsNull, StartsWith, Contains etc.
        /// </summary>
        string ComparisonType
        {
            // Held as a string, so values must match names such as FieldComparisonType members
            // when parsed.
            set;
            get;
        }

        /// <summary>
        /// This property specifies the name of the field on which the filter must be applied
        /// </summary>
        string Field
        {
            set;
            get;
        }

        /// <summary>
        /// This property specifies the type of the field such as .Text, .List, .Number etc.
        /// </summary>
        string FieldType
        {
            set;
            get;
        }

        /// <summary>
        /// This property specifies the value that must be filtered
        /// </summary>
        string Value
        {
            set;
            get;
        }
    }  
}
