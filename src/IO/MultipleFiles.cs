using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Represents a list of files to open as if they where a single file.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class MultipleFiles : System.IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MultipleFiles"/> class.
        /// </summary>
        /// <exception cref="InteropException{E}">multiple_files_new @ E: unknown</exception>
        public static MultipleFiles New()
        {
            // Creates an empty native list; add files with AddFile and then pass Context to
            // WorldConnector.FromMultipleFiles.
            MultipleFiles obj = new MultipleFiles();

            Error error = Interop.multiple_files_new(ref obj._context);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }

            return obj;
        }

        /// <summary>
        /// Destroys the underlying native instance this object was created from, releasing all resources.
        /// </summary>
        /// <exception cref="InteropException{E}">multiple_files_destroy @ E: unknown</exception>
        public void Dispose()
        {
            // Releases the native list; the context is passed by reference so the native side can
            // update it.
            Error error = Interop.multiple_files_destroy(ref _context);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <exception cref="InteropException{Error}">multiple_files_add_file</exception>
        public void AddFile(string source)
        {
            // Files are read as one recording, added in the order AddFile is called.
            Error error = Interop.multiple_files_add_file(_context, source);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Gets the underlying context, an opaque handle, of this object.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        public System.IntPtr Context
        {
            get
            {
                // Opaque handle; it stays valid until Dispose.
                return _context;
            }
        }

        private MultipleFiles()
        {
        }

        private System.IntPtr _context;
    }
} /// namespace Tobii.Ocumen.IO
