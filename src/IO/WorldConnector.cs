using Tobii.XR.Common;

namespace Tobii.Ocumen.IO
{
    /// <summary>
    /// Connects to a source of world state information.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class WorldConnector : System.IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorldConnector"/> class.
        /// </summary>
        /// <param name="uri">the world state file to open</param>
        /// <exception cref="InteropException{E}">world_connector_from_file @ E: unknown</exception>
        public static WorldConnector FromFile(string uri)
        {
            // The constructor is private, so one of these factories is the only way to get a
            // connector.
            WorldConnector obj = new WorldConnector();

            Error error = Interop.world_connector_from_file(ref obj._context, uri);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }

            return obj;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorldConnector"/> class.
        /// </summary>
        /// <param name="sources">the list of world state files to open</param>
        /// <exception cref="InteropException{E}">world_connector_from_multiple_files @ E: unknown</exception>
        public static WorldConnector FromMultipleFiles(System.IntPtr sources)
        {
            WorldConnector obj = new WorldConnector();

            // The sources pointer is MultipleFiles.Context; that object has to be filled with
            // AddFile before this call.
            Error error = Interop.world_connector_from_multiple_files(ref obj._context, sources);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }

            return obj;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorldConnector"/> class.
        /// </summary>
        /// <param name="uri">Address to the real-time host</param>
        /// <param name="mirror_copy">Path of file to mirror stream incoming stream to. Set to null if no file should be created.</param>
        /// <exception cref="InteropException{E}">world_connector_from_network @ E: unknown</exception>
        public static WorldConnector FromNetwork(string uri, string mirror_copy)
        {
            WorldConnector obj = new WorldConnector();

            // Passing null for mirror_copy means no mirror file is written.
            Error error = Interop.world_connector_from_network(ref obj._context, uri, mirror_copy);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }

            return obj;
        }

        /// <summary>
        /// Destroys the underlying native instance this object was created from, releasing all resources.
        /// </summary>
        /// <exception cref="InteropException{E}">world_connector_destroy @ E: unknown</exception>
        public void Dispose()
        {
            // The context is passed by reference so the native call can change it; call Dispose
            // only once.
            Error error = Interop.world_connector_destroy(ref _context);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Gets the connection ready state.
        /// </summary>
        /// <param name="ready_state">ready.</param>
        /// <exception cref="InteropException{E}">world_connector_connection_state @ E: unknown</exception>
        public void ConnectionState(out ConnectionReadyState ready_state)
        {
            // Reports NotReady until the headers have been read; query data only after
            // HeadersReady.
            Error error = Interop.world_connector_connection_state(_context, out ready_state);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Gets the app version.
        ///
        /// App version to check compatability with.
        /// </summary>
        /// <param name="version">version.</param>
        /// <exception cref="InteropException{E}">world_connector_app_version @ E: unknown</exception>
        public void AppVersion(out Version version)
        {
            Error error = Interop.world_connector_app_version(_context, out version);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Gets the stream version.
        /// </summary>
        /// <param name="version">version.</param>
        /// <exception cref="InteropException{E}">world_connector_stream_version @ E: unknown</exception>
        public void StreamVersion(out Version version)
        {
            Error error = Interop.world_connector_stream_version(_context, out version);

            if (Error.Ok != error)
            {
                throw new InteropException<Error>(error);
            }
        }

        /// <summary>
        /// Checks if compatible.
        /// </summary>
        /// <exception cref="InteropException{E}">world_connector_check_compatible @ E: unknown</exception>
        public void CheckCompatible()
        {
            // Throws when AppVersion and StreamVersion are not compatible; call it before reading.
            Error error = Interop.world_connector_check_compatible(_context);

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
            // Hand this to WorldReader.FromConnector; the reader depends on it, so keep the
            // connector alive as long as the reader.
            get
            {
                return _context;
            }
        }

        private WorldConnector()
        {
        }

        private System.IntPtr _context;
    }
} /// namespace Tobii.Ocumen.IO
