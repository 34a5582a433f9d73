namespace Keysight.FirmwareUpdate
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;

    #region class ModelBase

    /// <summary>
    /// ModelBase implements the INotifyPropertyChanged interface,
    /// and defines a VerifyPropertyName method to verify that
    /// a property name referenced in code is valid.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// PropertyChanged event based on INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The display name of this instance.
        /// </summary>
        public virtual string DisplayName { get; protected set; }

        /// <summary>
        /// Warns the developer if this object does not have
        /// a public property with the specified name. This 
        /// method does not exist in a Release build.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object. 
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // The Conditional attribute drops calls to this method from non-Debug builds,
                // along with the evaluation of their arguments.
                string msg = "Invalid property name: " + propertyName;

                // This property is never assigned in this class, so it stays false and an invalid
                // name is ignored. A derived class overrides the getter to make an invalid name
                // throw instead.
                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
            }
        }

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied first so that a handler removed on another thread between the
            // null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Invoked when this object is no longer used.
        /// </summary>
        public void Dispose()
        {
            // OnDispose runs on every call, so a second Dispose repeats the clean-up.
            this.OnDispose();
        }

        /// <summary>
        /// Child classes can override this method to perform 
        /// clean-up logic, such as removing event handlers.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        /// <summary>
        /// Returns true if you want to throw an exception when VerifyPropertyName() finds an invalid property.
        /// </summary>
        protected virtual bool ThrowOnInvalidPropertyName
        {
            get;
            private set;
        }
    }

    #endregion // ModelBase
}
