using System;

namespace LanveLio
{
    /// <summary>
    /// Encapsulates the data and error returned by a method
    /// </summary>
    class Response
    {
        public object data { get; set; }
        public Exception error { get; set; }
        public bool completed { get; set; }

        /// <summary>
        /// An error of null means success even when data is also null.
        /// </summary>
        public bool errorOccurred
        {
            get
            {
                return error != null;
            }
        }

        /// <summary>
        /// Sets completed last, so a waiter polling completed sees data and error already set.
        /// </summary>
        public void Complete(object data, Exception error)
        {
            this.data = data;
            this.error = error;
            completed = true;
        }

        /// <summary>
        /// Clear the internal state of this object.
        /// </summary>
        public void Clear()
        {
            this.data = null;
            this.error = null;
            this.completed = false;
        }
    }
}
