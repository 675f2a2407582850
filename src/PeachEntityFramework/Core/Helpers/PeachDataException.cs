using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Represents a custom exception that is thrown when data-related errors occur.
    /// This exception includes additional context, such as the object and index
    /// that caused the error, making it more informative than a standard exception.
    /// </summary>
    [Serializable]
    public class PeachDataException : Exception
    {

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value { get; }

        /// <summary>
        /// Gets the index.
        /// </summary>
        /// <value>
        /// The index.
        /// </value>
        public int Index { get; }

        /// <summary>
        /// DataViolation.Multiple means the details are held in Exceptions. DataViolation.None
        /// marks a wrapped non-validation failure.
        /// </summary>
        public DataViolation DataViolation { get; }

        /// <summary>
        /// Gets the column.
        /// </summary>
        /// <value>
        /// The column.
        /// </value>
        public string? Column { get; }

        /// <summary>
        /// This is set only by the aggregate constructor and is null otherwise.
        /// </summary>
        public List<PeachDataException> Exceptions { get; set; }


        public string V { get; }

        public PeachDataException(object @object, int index, string message, DataViolation dataViolation) : base(message)
        {
            Value = @object;
            Index = index;
            DataViolation = dataViolation;
        }

        /// <summary>
        /// This deserialization constructor restores only the base Exception state. Value, Index,
        /// Column and Exceptions come back as their defaults.
        /// </summary>
        protected PeachDataException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public PeachDataException(object @object, int index, string message, DataViolation dataViolation, List<PeachDataException> exceptions) : this(@object, index, message, dataViolation)
        {
            Exceptions = exceptions;
        }

        public PeachDataException(object @object, int index, string column, string message, DataViolation dataViolation) : this(@object, index, message, dataViolation)
        {
            Column = column;
        }


        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Value can be any entity. Serialization may throw for types Json.NET cannot handle,
            // such as ones with reference loops.
            var value = JsonConvert.SerializeObject(Value, Formatting.Indented);

            return $"PeachDataException: Index={Index}, Message={Message}, Value={value}";
        }

        public T GetObject<T>()
        {
            // The cast throws InvalidCastException if Value is not a T. A null Value works only
            // when T is a reference or nullable type.
            return (T)this.Value;
        }
    }
}
