using System;

namespace Norvivia.Common.Sql
{
    /// <summary>
    /// Author attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class
                    | AttributeTargets.Struct
                    | AttributeTargets.Enum
                    | AttributeTargets.Interface
                    | AttributeTargets.Delegate,
        AllowMultiple = true)]
    public sealed class AuthorAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AuthorAttribute(string author)
        {
            this.Author = author;
        }

        /// <summary>
        /// Gets the author of a program element.
        /// </summary>
        public string Author { get; }
    }

    /// <summary>
    /// Specifies DB field name in object property for SqlHelper.FillObject method
    /// </summary>
    [Author("Sample Developer")]
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DbFieldAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="field">The database field name</param>
        /// <param name="isupdatable">Indicates whether the field is updatable or not</param>
        public DbFieldAttribute(string field, bool isupdatable)
        {
            // Field is used both as the column name and, inside DbReadInside, as the nested prefix
            // segment.
            Field = field;
            IsUpdatable = isupdatable;
        }

        /// <summary>
        /// Database field name
        /// </summary>
        public string Field { get; }
        /// <summary>
        /// Is updatble
        /// </summary>
        public bool IsUpdatable { get; }
    }

    /// <summary>
    /// Specifies DataSet Table Name for SqlHelper.FillObject method
    /// </summary>
    [Author("Sample Developer")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class DbTableAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="table">The database view or table name</param>
        public DbTableAttribute(string table)
        {
            Table = table;
        }

        /// <summary>
        /// Database view or table name
        /// </summary>
        public string Table { get; }
    }

    /// <summary>
    /// Specifies whether it's a combined table used for SqlHelper.FillObject method
    /// </summary>
    [Author("Sample Developer")]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DbReadInsideAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="readinside">Specifies whether it's a combined table</param>
        public DbReadInsideAttribute(bool readinside)
        {
            // A value of false makes the property be handled as a plain DbField property, if it
            // has one.
            ReadInside = readinside;
        }

        /// <summary>
        /// Indicator condition
        /// </summary>
        public bool ReadInside { get; }
    }

    /// <summary>
    /// Delete procedure name for SqlHelper.FillObject method
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DeleteProcNameAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Name">The name of stored procedure which is used within the object delete operation</param>
        public DeleteProcNameAttribute(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// The name of stored procedure which is used within the object delete operation
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// Update(Insert/Modify) procedure name for SqlHelper.FillObject method
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ModifyProcNameAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Name">The name of stored procedure which is used within the object modify operation</param>
        public ModifyProcNameAttribute(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// The name of stored procedure which is used within the object modify operation
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// Select procedure name for SqlHelper.FillObject method
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class SelectProcNameAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Name">The name of stored procedure which is used within the object select operation</param>
        public SelectProcNameAttribute(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// The name of stored procedure which is used within the object select operation
        /// </summary>
        public string Name { get; }
    }
}
