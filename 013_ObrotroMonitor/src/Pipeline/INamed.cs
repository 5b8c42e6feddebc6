namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// This interface ensures that we can set/get a name property in a given object.
    /// </summary>
    public interface INamed
    {
        /// <summary>
        /// This property provides a mechanism to set/get a string value which is used to identify the object.
        /// One of the several uses of this property is in the Pipeline Manager's Log Message.
        /// </summary>
        string Name
        {
            // Used to identify the object in log messages, so it should be set before any pipeline
            // logging.
            set;
            get;
        }
    }
}

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// This interface takes a particular vocabulary item which has already been deserialized and gives it the expected 
    /// type nane and table name.  This means the type name can be phrased to help the front end identify and interpret combining vocabularies
    /// </summary>
    public interface IFieldAndTypeAndTableData
    {
        /// <summary>
        /// This property sets the name of the field on which the particular filter must be applied
        /// </summary>
        string FieldName
        {
            set;
            get;
        }

        /// <summary>
        /// This property sets the name of the type on which the particular filter must be applied
        /// </summary>
        string TypeName
        {
            set;
            get;
        }

        /// <summary>
        /// This property sets the name of the table on which the particular filter must be applied
        /// </summary>
        string TableName
        {
            set;
            get;
        }
    }


}
