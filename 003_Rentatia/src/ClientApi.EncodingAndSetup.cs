using System;

namespace Rentatia
{
    /// <summary>
    /// High-level adapter for the native client library: string conversion, encoding information
    /// and the connection set-up calls.
    /// </summary>
    public sealed partial class ClientApi
    {
        #region Internally used classes

        /// <summary>
        /// Internally used structure holding the encoding information of a connection.
        /// </summary>
        private struct EncodingInfo
        {
            // Code page the library uses for the strings of the connection's pool
            public int codePage;
        }

        #endregion

        #region Private static helper methods

        /// <summary>
        /// Returns the encoding that encodingInfoHandle describes; 0 means the default encoding.
        /// </summary>
        private static unsafe System.Text.Encoding _GetEncoding(int encodingInfoHandle)
        {
            EncodingInfo* encodingInfo = (EncodingInfo*)encodingInfoHandle;

            if (encodingInfo == null)
                return System.Text.Encoding.Default;

            return System.Text.Encoding.GetEncoding(encodingInfo->codePage);
        }

        /// <summary>
        /// Converts a string into a native zero-terminated narrow string in the connection's
        /// encoding. A null connection means the default encoding, a null string gives a null
        /// pointer. The caller releases the buffer with _FreeByteArray.
        /// </summary>
        private static unsafe byte* /* LPBYTE */ _StringToByteArray(
                        Connection* connection,
                        string s)
        {
            byte* /* LPBYTE */ pByteArray = null;
            byte[] bytes;

            if (s != null)
            {
                bytes = _GetEncoding(connection != null
                            ? connection->encodingInfoHandle : 0).GetBytes(s);

                //
                // one byte more for the terminating zero
                //
                pByteArray = (byte*)Module1.@new((uint)(bytes.Length + 1));

                if (pByteArray != null)
                {
                    for (int i = 0; i < bytes.Length; i++)
                        pByteArray[i] = bytes[i];
                    pByteArray[bytes.Length] = 0;
                }
            }
            return pByteArray;
        }

        /// <summary>
        /// Converts iListCount native strings into managed strings with the encoding that
        /// encodingInfoHandle describes. A null entry gives a null string and a null list an empty
        /// array. The list itself belongs to the library and is not freed here.
        /// </summary>
        private static unsafe string[] _PointerListToStringArray(
                        sbyte** /* LPSTR * */ ppList,
                        short iListCount,
                        int encodingInfoHandle)
        {
            string[] pStrArr;
            System.Text.Encoding encoding;
            int iLength;

            if (ppList == null)
                return new string[0];

            encoding = _GetEncoding(encodingInfoHandle);
            pStrArr = new string[iListCount];
            for (int i = 0; i < iListCount; i++)
            {
                if (ppList[i] != null)
                {
                    iLength = 0;
                    while (ppList[i][iLength] != 0)
                        iLength++;
                    pStrArr[i] = new string(ppList[i], 0, iLength, encoding);
                }
            }
            return pStrArr;
        }

        /// <summary>
        /// Builds the encoding information for a new native connection handle.
        /// </summary>
        private static unsafe EncodingInfo* _GetEncodingInfo(
                        void* /* HANDLE */ hConnection,
                        string pools)
        {
            return _GetEncodingInfo((int)hConnection, pools);
        }

        /// <summary>
        /// Asks the library for the code page of the first pool in pools (the connection's pool
        /// when pools is null) and keeps it on the process heap. Returns null when the library
        /// names no code page, which means the default encoding. Released with
        /// _DestroyEncodingInfo.
        /// </summary>
        private static unsafe EncodingInfo* _GetEncodingInfo(
                        int hConnection,
                        string pools)
        {
            EncodingInfo* encodingInfo = null;
            byte* /* LPBYTE */ pPools = null;
            int iCodePage;

            //
            // convert string parameters into LPSTR
            //
            if (pools != null)
                pPools = _StringToByteArray(null, pools);

            iCodePage = Module1.McGetPoolCodePage(hConnection, (sbyte*)pPools);

            //
            // free allocated memory
            //
            if (pPools != null)
                _FreeByteArray(pPools);

            if (iCodePage != 0)
            {
                encodingInfo = (EncodingInfo*)Module1.@new((uint)sizeof(EncodingInfo));
                if (encodingInfo != null)
                    encodingInfo->codePage = iCodePage;
            }
            return encodingInfo;
        }

        /// <summary>
        /// Releases encoding information made by _GetEncodingInfo. 0 is ignored.
        /// </summary>
        private static unsafe void _DestroyEncodingInfo(int encodingInfoHandle)
        {
            if (encodingInfoHandle != 0)
                Module1.delete((void*)encodingInfoHandle);
        }

        #endregion

        #region External interface

        #region Enums

        /// <summary>
        /// Specifies the type of connection the client makes.
        /// </summary>
        public enum ConnectionType : int
        {
            /// <summary>
            /// connection to an address service.
            /// </summary>
            CT_SERVICE = 1
        }

        /// <summary>
        /// Identifies a client parameter set with SetParam.
        /// </summary>
        public enum ParamID : int
        {
            /// <summary>
            /// the location of the service, given as a named value.
            /// </summary>
            PID_STYLESHEET_URL = 1
        }

        #endregion

        #region Interface methods

        /// <summary>
        /// Sets how the client reaches the address server. Must be called before Startup.
        /// </summary>
        /// <param name="connectionType">a ConnectionType value.</param>
        /// <param name="mode">a ConnectionMode value.</param>
        /// <returns>returns 1 for success and 0 for failure.</returns>
        public static int SetConnectionMode(int connectionType, int mode)
        {
            // call directly into the dll entry point
            return Module1.McSetConnectionMode(connectionType, mode);
        }

        /// <summary>
        /// Sets a client parameter to a named value.
        /// </summary>
        /// <param name="paramID">a ParamID value.</param>
        /// <param name="name">the name of the value.</param>
        /// <param name="value">the value.</param>
        /// <returns>returns 1 for success and 0 for failure.</returns>
        public static unsafe int SetParam(int paramID, string name, string value)
        {
            int iReturn = 0;
            byte* /* LPBYTE */ pName, pValue;

            pName = null;
            pValue = null;

            //
            // convert string parameters into LPSTR
            //
            if (name != null)
                pName = _StringToByteArray(null, name);

            if (value != null)
                pValue = _StringToByteArray(null, value);

            iReturn = Module1.McSetParam(paramID, (sbyte*)pName, (sbyte*)pValue);

            //
            // free allocated memory
            //
            if (pName != null)
                _FreeByteArray(pName);

            if (pValue != null)
                _FreeByteArray(pValue);

            return iReturn;
        }

        /// <summary>
        /// Returns the names of all the fields of the connection's pool.
        /// </summary>
        /// <param name="handle">int hConnection returned from Connect.</param>
        /// <param name="timeout">int iTimeOut in seconds.</param>
        /// <returns>returns the field names, an empty array on failure.</returns>
        public static unsafe string[] Columns(int handle, int timeout)
        {
            // handle must be a live value from Connect. The list belongs to the library.
            Connection* connection = (Connection*)handle;
            sbyte** psColumns;
            short iCount = 0;

            psColumns = Module1.McColumns(connection->apiHandle, &iCount, timeout);

            return _PointerListToStringArray(psColumns, iCount, connection->encodingInfoHandle);
        }

        #endregion

        #endregion
    }
}
