namespace Keysight.UXM.Platform.CIU
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    #region VISA

    /// <summary>
    /// A VISA exception.
    /// </summary>
    [Serializable]
    public class VisaException : Exception
    {
        /// <summary>
        /// Gets a value indicating whether the visa exception contains a status code.
        /// </summary>
        /// <value><c>true</c> if this instance has error code; otherwise, <c>false</c>.</value>
        /// <seealso cref="Status"/>
        public bool HasErrorCode { get; private set; }

        /// <summary>
        /// Gets the visa status code associated with the current exception.
        /// </summary>
        /// <value>The status.</value>
        /// <seealso cref="HasErrorCode"/>
        public int Status { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="status">The status.</param>
        public VisaException(string error, int status)
            : base(string.Format("{0}: {1} ({2})", error, status, VisaManagement.VisaStatusCodes.LookupError(status)))
        {
            // Only the constructors that take a status code set HasErrorCode; in the others Status
            // stays 0.
            this.HasErrorCode = true;
            this.Status = status;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public VisaException(string error)
            : base(error)
        {
            this.HasErrorCode = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="ex">The ex.</param>
        public VisaException(string error, Exception ex)
            : base(error, ex)
        {
            this.HasErrorCode = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VisaException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="status">The status.</param>
        /// <param name="ex">The ex.</param>
        public VisaException(string error, int status, Exception ex)
            : base(string.Format("{0}: {1} ({2})", error, status, VisaManagement.VisaStatusCodes.LookupError(status)), ex)
        {
            this.HasErrorCode = true;
            this.Status = status;
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="info"/> parameter is a null reference (Nothing in Visual Basic).
        /// </exception>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Status values are added to the serialized data, but there is no deserialization
            // constructor that reads them back.
            base.GetObjectData(info, context);

            info.AddValue("HasErrorCode", this.HasErrorCode);
            info.AddValue("Status", this.Status);
        }
    }

    #endregion
}
