using System;
using System.Collections.Generic;

namespace valsaDex
{
    /// <summary>
    /// A static class that encapsulates a collection of
    /// connections to RentaTia API.
    /// </summary>
    public class Connections
    {
        #region Static Fields and Methods

        // Lowest value for a handle issued by this class.
        private const int MinHandleValue = 16384;

        // The single instance of Connections for this class of them.
        private static Connections instance_ = new Connections();

        #endregion

        #region Fields

        /// <summary>
        /// Maps issued handles to connections. Several handles are never stored: callers asking for
        /// an existing configuration get that connection's handle back.
        /// </summary>
        private Dictionary<int, Connection> connections_ =
            new Dictionary<int, Connection>();

        private int nextHandle_;
        private Random rng_ = new Random();

        #endregion

        #region Constructors

        /// <summary>
        /// A random start, then random steps, makes handles harder to guess in sequence. Handles
        /// start between 16384 and 32767.
        /// </summary>
        private Connections()
        {
            // Start issuing handles in this range.
            nextHandle_ = rng_.Next(MinHandleValue, short.MaxValue + 1);
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Initializes access to the designated dataset.
        /// </summary>
        public static int Initialize(string dataset, string ip, string account, string client)
        {
            return instance_.InternalInitialize(dataset, ip, account, client);
        }

        /// <summary>
        /// Search for an address using one or more key fields.
        /// </summary>
        public static Dictionary<string, string> Search(int handle, Rentatia.ClientApi.SearchType searchType, string data, string user)
        {
            return instance_.InternalSearch(handle, searchType, data, user);
        }

        /// <summary>
        /// Narrow ambiguous search results.
        /// </summary>
        public static Dictionary<string, string> RefineSearch(int handle, string searchKey, string item, string user)
        {
            return instance_.InternalRefineSearch(handle, searchKey, item, user);
        }

        /// <summary>
        /// This resource frees all access to the designated dataset.
        /// </summary>
        public static void Shutdown(int handle)
        {
            instance_.InternalShutdown(handle);
        }

        #endregion

        #region Static Methods (Implementation)

        private int InternalInitialize(string dataset, string ip, string account, string client)
        {
            // Ensure empty strings are null (for the parameter logic in Connection.Create)
            if (dataset == string.Empty)
            {
                dataset = null;
            }
            if (ip == string.Empty)
            {
                ip = null;
            }
            if (account == string.Empty)
            {
                account = null;
            }
            if (client == string.Empty)
            {
                client = null;
            }

            // Generate a new handle.
            int handle = 0;
            // The handle is used up even when an existing connection is returned below, so every
            // call moves the counter forward.
            lock (rng_)
            {
                handle = nextHandle_;
                // Steps of 1 to 4. The check below throws only if the int wraps past int.MaxValue
                // to a negative value, not when it passes short.MaxValue.
                nextHandle_ += rng_.Next(1, 5);
                if (nextHandle_ < MinHandleValue)
                {
                    throw new InitException("Too many connections");
                }
            }

            // Find an existing connection in the collection to reuse, otherwise create a new one.
            lock (connections_)
            {
                // Only the first connection asks Prepare to start Windows sockets, since sockets
                // are shared by all connections.
                bool firstConnection = connections_.Count == 0;
                foreach (KeyValuePair<int, Connection> cs in connections_)
                {
                    if (cs.Value.IsSame(dataset, ip, account, client))
                    {
                        // Reuses a connection with the same settings; the handle generated above
                        // is dropped.
                        return cs.Key;
                    }
                }
                Connection connection = Connection.Create(dataset, ip, account, client);
                // If Connect throws, the connection is never added, so the next call with the same
                // settings tries again.
                connection.Connect(firstConnection);
                connections_.Add(handle, connection);
            }
            return handle;
        }

        private Dictionary<string, string> InternalSearch(int handle, Rentatia.ClientApi.SearchType searchType, string data, string user)
        {
            // Ensure empty strings are null (for the parameter logic in Connection.Search)
            if (data == string.Empty)
            {
                data = null;
            }
            if (user == string.Empty)
            {
                user = null;
            }

            // Look up the connection using its handle and pass it the search request.
            Connection connection;
            Dictionary<string, string> results;
            try
            {
                // The search runs while holding the collection lock, so all searches on all
                // connections run one at a time.
                lock (connections_)
                {
                    // An unknown or already shut-down handle raises KeyNotFoundException, which is
                    // reported as InitException.
                    connection = connections_[handle];
                    results = connection.Search(searchType, data);
                }
            }
            catch (KeyNotFoundException)
            {
                // Exception loading implies not initialised.
                throw new InitException("Not initialized");
            }

            return results;
        }

        private Dictionary<string, string> InternalRefineSearch(int handle, string searchKey, string item, string user)
        {
            // Ensure empty strings are null (for the parameter logic in Connection.RefineSearch)
            if (searchKey == string.Empty)
            {
                searchKey = null;
            }
            if (user == string.Empty)
            {
                user = null;
            }

            // Look up the connection using its handle and pass it the search request.
            Connection connection;
            Dictionary<string, string> results;
            try
            {
                lock (connections_)
                {
                    connection = connections_[handle];
                    // An empty item string is passed through as it is, unlike searchKey and user.
                    results = connection.RefineSearch(searchKey, item);
                }
            }
            catch (KeyNotFoundException)
            {
                // Exception loading implies not initialised.
                throw new InitException("Not initialized");
            }

            return results;
        }

        private void InternalShutdown(int handle)
        {
            // Look up the connection using its handle and delete it from the collection.
            try
            {
                Connection connection;
                lock (connections_)
                {
                    connection = connections_[handle];
                    // Removed before Disconnect, so if the disconnect throws, the handle is still
                    // gone.
                    connections_.Remove(handle);
                    // Sockets are cleaned up only when this was the last connection, matching the
                    // startup on the first.
                    bool lastConnection = connections_.Count == 0;
                    connection.Disconnect(lastConnection);
                }
            }
            catch (KeyNotFoundException)
            {
                // Exception loading implies not found.
                throw new InitException("Not initialized");
            }
        }

        #endregion
    }
}
