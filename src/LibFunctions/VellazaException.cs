using System;
using System.Runtime.Serialization;

namespace LibFunctions
{
    /// <summary>
    /// Exception-Objekt der Anwendung
    /// Name des eigenen Exceptions-Objektes
    /// </summary>
    [Serializable]         public class VellazaException : Exception
    {
        #region Variable declaration
        /// <summary>
        /// Error Message-Resource Referenz Property
        /// </summary>
        public string ResourceReferenceProperty { get; set; }

        /// <summary>
        /// Replaces the base stack trace through the StackTrace override when the two-string
        /// constructor supplies it; otherwise the runtime trace is kept.
        /// </summary>
        string sTrace = "";
        #endregion

        #region constructor

        /// <summary>
        /// Constructor foe message
        /// </summary>
        public VellazaException()
        {
            // Empty rather than null, so StackTrace never returns null for exceptions built here.
            sTrace = "";
        }

        /// <summary>
        /// Constructor foe message
        /// </summary>
        public VellazaException(string message)
            : base(message)
        {
            sTrace = "";
        }

        /// <summary>
        /// Carries a caller-supplied trace text that StackTrace returns in place of the runtime
        /// one; Tracer.Error passes its details string here.
        /// </summary>
        public VellazaException(string message, string Trace)
            : base(message)
        {
            sTrace = Trace;
        }

        /// <summary>
        /// StackTrace
        /// </summary>
        public override string StackTrace
        {
            // Returns the stored text when one was supplied, otherwise the runtime trace, or empty.
            get
            {
                return string.IsNullOrEmpty(sTrace) ? (base.StackTrace ?? "") : sTrace;
            }
        }


        /// <summary>
        /// Constructor to pass Exception Message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public VellazaException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor for deserialization
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected VellazaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back the value written by GetObjectData; the key must match
            // "ResourceReferenceProperty" exactly.
            if (info != null)
                ResourceReferenceProperty = info.GetString("ResourceReferenceProperty");
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">
        ///     The <paramref name="info"/> parameter is a null reference (Nothing in Visual Basic).
        ///   </exception><exception cref="T:System.Security.Permissions.SecurityPermission">
        ///     The caller does not have the required permission.
        /// </exception>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]         public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");

            }
            // Must use the same key the deserialization constructor reads. The trace text is not
            // written, so it is lost after a round trip.
            info.AddValue("ResourceReferenceProperty", ResourceReferenceProperty);
             
            // The base call adds the standard exception fields; leaving it out would break
            // deserialization through the base constructor.
            base.GetObjectData(info, context);
        }

        #endregion
    }
}
