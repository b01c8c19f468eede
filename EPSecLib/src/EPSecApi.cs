using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Reflection;
using log4net;
using CacheServerShared;

namespace EPSecLib
{
    public class EPSecApi : IEPSecApi
    {
        /// <summary>
        /// Log4Net log object
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IEPSecHandler epsecHandler = null;

        /// <summary>
        /// <para>
        /// This private constructor ensures that only one instance of EPSecApi exists.
        /// Use the EPSecApi.instance (EPSecApi) static property to access said instance.
        /// Example:
        ///     EPSecApi epAPI = EPSecApi.instance;
        /// Implementation is an example of the Singleton pattern.
        /// </para>
        /// </summary>
        private EPSecApi()
        {
        }

        /// <summary>
        ///   <para>
        /// This static property returns the single instance of EPSecApi.
        /// Use the EPSecApi.Instance (EPSecApi) static property to access said instance.
        /// Implementation is an example of the Singleton pattern.
        ///   </para>
        /// </summary>
        public static EPSecApi Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        ///   <para>Given an EPSecString array buffer returned from EPSec, this method converts the array into an array of <see cref="string"/>.</para> 
        ///   </summary>
        ///   <returns>
        ///   <para>An array of <see cref="string"/></para>
        ///   </returns>
        ///   <param name="data">
        ///   <para>Data returned from EPSec.</para>
        ///   </param>
        ///   <param name="index">
        ///   <para>index.</para>
        ///   </param>
        ///   <param name="numStrings">
        ///   <para>numStrings.</para>
        ///   </param>
        public static String[] StringsFromEPSecStringArray(byte[] data, int index, int numStrings)
        {
            // The EPSecString, in unmanaged code, is [UInt32, StringData].
            // Below we take advantage of the [uint, string] nature of EPSecString as passed from unmanaged code, and use string offsetting to parse the EPSecString data in managed code.
            string[] retStrings = new String[numStrings];
            int sizeOfEPSecStrHeaderInBytes = Marshal.SizeOf(typeof(EPSecLib.EPSec.EPSecString));      // Size, in bytes, of EPSecString struct header.
            int stringDataOffset = index + (sizeOfEPSecStrHeaderInBytes * numStrings);                  // Start of first byte of strings in input buffer.

            for (int i = 0; i < numStrings; i++)
            {
                int strDataLen = (int)BitConverter.ToUInt32(data, index + (i * sizeOfEPSecStrHeaderInBytes));       // The length of the string data is the first chunk of the EPSecString.
                retStrings[i] = Encoding.Unicode.GetString(data, stringDataOffset, strDataLen);                     // From the buffer, we parse the string data.
                stringDataOffset += strDataLen;                                                                     // Increment offset by length of returned string data for next grab.
            }

            return retStrings;
        }

        #region IEPSecApi members

        /////////////////////////////////////////
        // Shutdown EPSec
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Always return false. There is no harm in GCing this instance.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>Returns false.</para>
        ///   </returns>
        public bool Shutdown()
        {
            return false;
        }

        /////////////////////////////////////////
        // Init EPSec
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Calls base EPSec Init.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>Returns <see cref="EPSecStatus"/></para>
        ///   </returns>
        ///   <param name="reqVer">
        ///   <para>Requested SDK version.</para>
        ///   </param>
        ///   <param name="names">
        ///   <para>Array of names.</para>
        ///   </param>
        ///   <param name="values">
        ///   <para>Array of values.</para>
        ///   </param>
        ///   <param name="highVer">
        ///   <para>Returned EPSec version.</para>
        ///   </param>
        /// <exclude/>
        public EPSecStatus Init(UInt32 reqVer, String[] names, String[] values, ref UInt32 highVer)
        {
            return EPSec.Init(reqVer, names, values, ref highVer);
        }

        /////////////////////////////////////////
        // EPSec Handler Registration
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Registers an EPSec handler that derives from <see cref="IEPSecHandler"/>.  Each method in <see cref="IEPSecHandler"/> is mapped to 
        ///   a callback base that passes events to <see cref="IEPSecHandler"/> methods.  See <see cref="IEPSecHandler"/> documentation for a description of callbacks.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><para><see cref="EPSecStatus.EPSEC_ERROR_ALREADY_SET"/> if handler already set.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if method called before EPSEC_Init.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if registration was successful.</para></para>
        ///   </returns>
        ///   <param name="handler">
        ///   <para>EPSec event handler that derives from <see cref="IEPSecHandler"/></para>
        ///   </param>
        /// <exclude/>
        public EPSecStatus RegisterHandlers(IEPSecHandler handler)
        {
            if (epsecHandler != null)
            {
                return EPSecStatus.EPSEC_ERROR_ALREADY_SET;
            }

            epsecHandler = handler;

            EPSecStatus status = EPSec.RegisterHandlers(fileEventHandler, timerEventHandler, vmEventHandler, errorHandler, panicHandler);
            if (status != EPSecStatus.EPSEC_SUCCESS)
            {
                // Not registered with the host, so a later call may try again.
                epsecHandler = null;
            }
            return status;
        }

        // Held here so the delegates the host library calls are never collected.
        private static readonly EPSecFileEventHandler fileEventHandler = LocalFileEventHandler;
        private static readonly EPSecTimerEventHandler timerEventHandler = LocalTimerEventHandler;
        private static readonly EPSecVMEventHandler vmEventHandler = LocalVMEventHandler;
        private static readonly EPSecErrorHandler errorHandler = LocalErrorHandler;
        private static readonly EPSecPanicHandler panicHandler = LocalPanicHandler;


        // This is used to catch any exceptions that may propagate up into unmanaged code.
        // Those are bad and will crash the CPM
        private static EPSecFileAction LocalFileEventHandler(EPSecFileEventType eventType, UInt64 fileHandle, IntPtr data)
        {
            try
            {
                return epsecHandler.EPSecFileEventHandler(eventType, (EPSecFileHandle)fileHandle, data);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unhandled exception has reached the EPSec File Event callback base. Exception: {0} / Message: \"{1}\"", e.GetType(), e.Message);

                return EPSecFileAction.EPSEC_IGNORE;      // Needed to compile.
            }
        }

        private static void LocalTimerEventHandler(IntPtr data)
        {
            try
            {
                epsecHandler.EPSecTimerEventHandler(data);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unhandled exception has reached EPSec Timer Events callback base. Exception: {0} / Message: \"{1}\"", e.GetType(), e.Message);
            }
        }

        private static void LocalVMEventHandler(EPSecVMEventType eventType, UInt64 vmHandle, IntPtr data)
        {
            try
            {
                epsecHandler.EPSecVMEventHandler(eventType, (EPSecVmHandle)vmHandle, data);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unhandled exception has reached EPSec VM Event callback base. Exception: {0} / Message: \"{1}\"", e.GetType(), e.Message);
            }
        }

        private static void LocalErrorHandler(EPSecStatus error)
        {
            try
            {
                epsecHandler.EPSecErrorHandler(error);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unhandled exception has reached EPSec Error Handler callback base. Exception: {0} / Message: \"{1}\"", e.GetType(), e.Message);
            }
        }

        private static void LocalPanicHandler()
        {
            try
            {
                epsecHandler.EPSecPanicHandler();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unhandled exception has reached EPSec Panic Handler callback base. Exception: {0} / Message: \"{1}\"", e.GetType(), e.Message);
            }
        }

        /// <summary>
        ///   <para>Returns the context associated with the file.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>Context associated with the file.  Null on failure.</para>
        ///   </returns>
        ///   <param name="parser">
        ///   <para><see cref="EPSecApi.IContextHandler"/> parser to convert the context from a C++ style array to a proper format. </para>
        ///   </param>
        public object FileEventGetContext(IEPSecFileHandle fileHandle, EPSecApi.IContextHandler parser)
        {
            EPSecFileEventContext context = new EPSecFileEventContext();

            // Get context
            EPSecStatus guestCopyState = EPSecStatus.EPSEC_SUCCESS;
            EPSecStatus status = EPSec.FileEventGetContext(ref context, ref guestCopyState);
            if (EPSecStatus.EPSEC_SUCCESS == status)
            {
                if (EPSecStatus.EPSEC_SUCCESS == guestCopyState)
                {
                    // Return context
                    return parser.ParseContext(context);
                }
                else
                {
                    if (EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED == guestCopyState)
                    {
                        // There is no context.
                    }
                    else if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == guestCopyState)
                    {
                        Log.ErrorFormat("The guest context is larger than the maximum size and was truncated.");
                    }
                }
            }
            else
            {
                Log.ErrorFormat("Error calling FileEventGetContext: {0}", status);
            }

            return null;
        }

        /// <summary>
        ///   <para>Saves guest context with the given file.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if context was properly saved.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_HANDLE"/> if file handle is invalid.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_PARAMETER"/> if data is too large.</para>
        ///   </returns>
        ///   <param name="data">
        ///   <para>Data to store with file.  Data is clear-text.</para>
        ///   </param>
        ///   <param name="contextType">
        ///   <para>Type of context.</para>
        ///   </param>
        public EPSecStatus FileEventSetContext(IEPSecFileHandle fileHandle, object data, Type contextType)
        {
            Log.Debug("Setting context.");

            if (null == data)
            {
                return EPSecStatus.EPSEC_SUCCESS;
            }

            EPSecFileEventContext context = new EPSecFileEventContext();
            context.length = (uint)Marshal.SizeOf(contextType);
            context.ptr = Marshal.AllocHGlobal((int)context.length);
            try
            {
                Marshal.StructureToPtr(data, context.ptr, false);
                return EPSec.FileEventSetContext(ref context);
            }
            finally
            {
                Marshal.FreeHGlobal(context.ptr);
            }
        }

        /////////////////////////////////////////
        // File Queries
        /////////////////////////////////////////

        /// <summary>
        /// <para>Fetch actual security information from a file handle, and parse the returned data into the secInfo object.</para>
        /// </summary>
        /// <returns>
        /// <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if the query was successful.</para>
        /// <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_HANDLE"/> if fileHandle type is invalid.</para>
        /// </returns>
        /// <param name="fileHandle">
        /// <para>Handle to a file</para>
        /// </param>
        /// <param name="secInfoType">
        /// <para>Type of information to query.</para>
        /// </param>
        /// <param name="secInfo">
        /// <para>Converted object of requested type.</para>
        /// </param>
        private EPSecStatus FileQuerySecurityInformation(EPSecFileHandle fileHandle, ulong secInfoType, ref Object secInfo)
        {
            uint bufferLength = 0;
            EPSecStatus status = EPSec.FileQuerySecurityInformation(fileHandle, secInfoType, null, ref bufferLength);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                byte[] fileInfoBuffer = new byte[bufferLength];
                status = EPSec.FileQuerySecurityInformation(fileHandle, secInfoType, fileInfoBuffer, ref bufferLength);
                if (EPSecStatus.EPSEC_SUCCESS == status)
                {
                    int index = 0;

                    switch (secInfoType)
                    {
                        // Get File Owner info
                        case EPSec.EPSEC_SECURITY_OWNER_INFORMATION:
                            {
                                EPSecFileOwnerInfo fileInfo = (EPSecFileOwnerInfo)secInfo;
                                UInt16 ownerLength = BitConverter.ToUInt16(fileInfoBuffer, index);
                                UInt16 groupLength = BitConverter.ToUInt16(fileInfoBuffer, index += 2);
                                String ownerSid = Encoding.Unicode.GetString(fileInfoBuffer, index += 2, ownerLength);
                                String groupSid = Encoding.Unicode.GetString(fileInfoBuffer, index += ownerLength, groupLength);
                                fileInfo.ownerSid = ownerSid;
                                fileInfo.groupSid = groupSid;
                                secInfo = fileInfo;
                                break;
                            }

                        // Get File Writer info
                        case EPSec.EPSEC_SECURITY_WRITER_INFORMATION:
                            {
                                EPSecFileWriterInfo fileInfo = (EPSecFileWriterInfo)secInfo;
                                UInt32 processId = BitConverter.ToUInt32(fileInfoBuffer, index);
                                UInt16 sidLength = BitConverter.ToUInt16(fileInfoBuffer, index += 4);
                                UInt16 nameLength = BitConverter.ToUInt16(fileInfoBuffer, index += 2);
                                String sid = Encoding.Unicode.GetString(fileInfoBuffer, index += 2, sidLength);
                                String imageName = Encoding.Unicode.GetString(fileInfoBuffer, index += sidLength, nameLength);
                                fileInfo.pid = processId;
                                fileInfo.sid = sid;
                                fileInfo.imageName = imageName;
                                secInfo = fileInfo;
                                break;
                            }

                        default:
                            {
                                throw new System.InvalidOperationException();
                            }
                    }
                }
            }

            return status;
        }

        public EPSecStatus FileQueryOwnerInformation(EPSecFileHandle fileHandle, ref EPSecFileOwnerInfo ownerInfo)
        {
            Object secInfo = ownerInfo;
            EPSecStatus status = this.FileQuerySecurityInformation(fileHandle, EPSec.EPSEC_SECURITY_OWNER_INFORMATION, ref secInfo);
            ownerInfo = (EPSecFileOwnerInfo)secInfo;
            return status;
        }

        public EPSecStatus FileQueryWriterInformation(EPSecFileHandle fileHandle, ref EPSecFileWriterInfo writerInfo)
        {
            Object secInfo = writerInfo;
            EPSecStatus status = this.FileQuerySecurityInformation(fileHandle, EPSec.EPSEC_SECURITY_WRITER_INFORMATION, ref secInfo);
            writerInfo = (EPSecFileWriterInfo)secInfo;
            return status;
        }
        
        public EPSecStatus FileQueryAclHashInformation(EPSecFileHandle fileHandle, ref EPSecFileAclHashInfo aclHashInfo)
        {
            uint bufferLength = 0;
            EPSecStatus status = EPSec.FileQuerySecurityInformation(fileHandle, EPSec.EPSEC_SECURITY_ACLHASH_INFORMATION, null, ref bufferLength);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                IntPtr aclInfoBuffer = Marshal.AllocHGlobal((int)bufferLength);
                try
                {
                    status = EPSec.FileQuerySecurityInformation(fileHandle, EPSec.EPSEC_SECURITY_ACLHASH_INFORMATION, aclInfoBuffer, ref bufferLength);
                    if (EPSecStatus.EPSEC_SUCCESS == status)
                    {
                        // Get ACL Hash info
                        aclHashInfo = (EPSecFileAclHashInfo)Marshal.PtrToStructure(aclInfoBuffer, typeof(EPSecFileAclHashInfo));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(aclInfoBuffer);
                }
            }
            

            return status;
        }

        /////////////////////////////////////////
        // ODS
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Start ODS with a collection of string attributes.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_UNSUCCESSFUL"/> if ODS was already running.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_ODS_BAD_MAX_PAUSE"/> if maxPauseSeconds is not between 1 and 60.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_PARAMETER"/> if maxPauseSeconds is 0 OR numAttrs is 0 while &amp; attrs is not 0.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_POINTER"/> if numAttrs is greater than 0 while attrs is NULL.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_ODS_UNKNOWN_FLAG"/> if flags isn't 0.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if ODS called before initialization.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if ODS was successfully started.</para>
        ///   </returns>
        ///   <param name="flags">
        ///   <para>Must be <see cref="EPSec.EPSEC_ODS_START_FLAG_NONE"/></para>
        ///   </param>
        ///   <param name="maxPauseSeconds">
        ///   <para>Must be 1..EPSec.EPSEC_ODS_PAUSE_SECONDS_MAX</para>
        ///   </param>
        ///   <param name="attrs">
        ///   <para>Attributes for ODS.</para>
        ///   </param>
        public EPSecStatus ODSStartWithAttrs(UInt64 flags, UInt32 maxPauseSeconds, KeyValuePair<String, String>[] attrs)
        {
            EPSec.EPSecStringAttr[] attrsEPSec = new EPSec.EPSecStringAttr[attrs.Length];
            int i = 0;
            foreach (KeyValuePair<String, String> p in attrs)
            {
                attrsEPSec[i] = new EPSec.EPSecStringAttr();
                attrsEPSec[i].name = p.Key;
                attrsEPSec[i].value = p.Value;
                ++i;
            }

            return EPSec.ODSStartWithAttrs(flags, maxPauseSeconds, (UInt16)attrsEPSec.Length, attrsEPSec);
        }
        
        /// <summary>
        ///   <para>Queries ODS attributes and returns an array of key-value pairs.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>A KeyValuePair array.</para>
        ///   </returns>
        public KeyValuePair<String, String>[] ODSQueryAttrs()
        {
            UInt16 numAttrs = 0;
            UInt32 bufferLength = 0;

            EPSecStatus status = EPSec.ODSQueryAttrs(ref numAttrs, null, ref bufferLength);
            if (EPSecStatus.EPSEC_ERROR_BUFFER_TOO_SMALL == status)
            {
                byte[] dataBuffer = new byte[bufferLength];
                status = EPSec.ODSQueryAttrs(ref numAttrs, dataBuffer, ref bufferLength);
                if (EPSecStatus.EPSEC_SUCCESS == status)
                {
                    return GetPairsFromEPSecStrAttrArrayBuffer(dataBuffer, numAttrs);
                }
            }

            return null;
        }

        /// <summary>
        ///   <para>Generates an array of key-value pairs from EPSec StringAttr data.  Used for parsing ODS attributes.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>A KeyValuePair array</para>
        ///   </returns>
        ///   <param name="data">
        ///   <para>EPSec StringAttr data.</para>
        ///   </param>
        ///   <param name="numAttrs">
        ///   <para>The number of StringAttrs returned.</para>
        ///   </param>
        private KeyValuePair<String, String>[] GetPairsFromEPSecStrAttrArrayBuffer(byte[] data, int numAttrs)
        {
            KeyValuePair<String, String>[] retAttrs = new KeyValuePair<String, String>[numAttrs];
            int sizeOfEPSecStrHeaderInBytes = Marshal.SizeOf(typeof(EPSec.EPSecString));            // Size, in bytes, of EPSecString struct header.
            int sizeOfEPSecStrAttrHeaderInBytes = Marshal.SizeOf(typeof(EPSec.EPSecStringAttr));    // Size, in bytes, of EPSecStringAttr struct header.
            int stringDataOffset = sizeOfEPSecStrAttrHeaderInBytes * numAttrs;                      // Start of first byte of strings in input buffer.
            for (int i = 0; i < numAttrs; i++)
            {
                int nameLen = (int)BitConverter.ToUInt32(data, i * sizeOfEPSecStrAttrHeaderInBytes);        // The length of the key name data is the first chunk of the EPSecStringAttr.
                string name = Encoding.Unicode.GetString(data, stringDataOffset, nameLen);                  // From the buffer, we parse the key name data.
                stringDataOffset += nameLen;                                                                // Increment offset by length of returned key name data for next grab.
                int valueLen = (int)BitConverter.ToUInt32(data, (i * sizeOfEPSecStrAttrHeaderInBytes) + sizeOfEPSecStrHeaderInBytes);   // The length of the value data is the second chunk of the EPSecStringAttr.
                string value = Encoding.Unicode.GetString(data, stringDataOffset, valueLen);                                            // From the buffer, we parse the string data.
                stringDataOffset += valueLen;                                                                                           // Increment offset by length of returned string data for next grab.
                retAttrs[i] = new KeyValuePair<String, String>(name, value);
            }

            return retAttrs;
        }

        /// <summary>
        ///   <para>Create an array of EPSecString structs from an array of C# string extensions.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>An EPSecString array.</para>
        ///   </returns>
        ///   <param name="extensions">
        ///   <para>String extensions.</para>
        ///   </param>
        private EPSec.EPSecString[] MakeExtensions(String[] extensions)
        {
            // No array is passed on as none, which the host accepts with no extensions.
            if (null == extensions)
            {
                return null;
            }
            EPSec.EPSecString[] newExt = new EPSec.EPSecString[extensions.Length];
            int i = 0;
            foreach (String s in extensions)
            {
                newExt[i] = s;
                ++i;
            }

            return newExt;
        }

        /// <summary>
        ///   <para>Creates an array of EPSec filter path rules from C# filter path rules.</para>
        ///   </summary>
        ///   <returns>
        ///   <para>An array of EPSec filter path rules.</para>
        ///   </returns>
        ///   <param name="paths">
        ///   <para>Array of path rules.</para>
        ///   </param>
        private EPSec.EPSecFilterPathRule[] MakeFilterRules(EPSecFilterPathRule[] paths)
        {
            if (null == paths)
            {
                return null;
            }
            EPSec.EPSecFilterPathRule[] pathsParam = new EPSec.EPSecFilterPathRule[paths.Length];
            int i = 0;
            foreach (EPSecFilterPathRule r in paths)
            {
                pathsParam[i] = new EPSec.EPSecFilterPathRule();
                pathsParam[i].recursive = r.recursive;
                pathsParam[i].status = r.status;
                pathsParam[i].path = r.path;
                ++i;
            }

            return pathsParam;
        }

        /// <summary>
        ///   <para>Transcribes results from converted paths to C# paths.</para>
        ///   </summary>
        ///   <param name="pathsParam">
        ///   <para>Converted paths.</para>
        ///   </param>
        ///   <param name="paths">
        ///   <para>C# paths.</para>
        ///   </param>
        private void TranscribePathsResults(EPSec.EPSecFilterPathRule[] pathsParam, EPSecFilterPathRule[] paths)
        {
            if (null == pathsParam)
            {
                return;
            }
            int i = 0;
            foreach (EPSec.EPSecFilterPathRule r in pathsParam)
            {
                paths[i].status = r.status;
                ++i;
            }
        }

        /////////////////////////////////////////
        // Filter Rules
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Sets extension and path filter rules.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_POINTER"/> if numExtensions is greater than 0 while extensions is NULL or numPaths is greater than 0 while paths is NULL.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_PATH"/> if one of the supplied paths is invalid.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if a request times out.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if filter rules were successfully set.</para>
        ///   </returns>
        ///   <param name="excludeExtensions">
        ///   <para>Determines whether extensions are treated as filters or exclusions.</para>
        ///   </param>
        ///   <param name="numExtensions">
        ///   <para>Number of extensions in extensions array.</para>
        ///   </param>
        ///   <param name="extensions">
        ///   <para>Array of extensions filter or exclude.</para>
        ///   </param>
        ///   <param name="numPaths">
        ///   <para>Number of paths in paths array.</para>
        ///   </param>
        ///   <param name="paths">
        ///   <para>Array of path filter rules.</para>
        ///   </param>
        ///   <param name="numPathsApplied">
        ///   <para>Number of paths applied.</para>
        ///   </param>
        ///   <param name="timeoutMs">
        ///   <para>Timeout in milliseconds before failure.</para>
        ///   </param>
        /// <exclude/>
        public EPSecStatus SetFilterRulesEx(UInt32 subsystemMask, bool excludeExtensions, UInt16 numExtensions, String[] extensions, UInt16 numPaths, EPSecFilterPathRule[] paths, ref UInt16 numPathsApplied, ref UInt32 filterRulesId, UInt32 timeoutMs)
        {
            EPSec.EPSecString[] newExt = MakeExtensions(extensions);
            EPSec.EPSecFilterPathRule[] pathsParam = MakeFilterRules(paths);

            EPSecStatus ret = EPSec.SetFilterRulesEx(subsystemMask, excludeExtensions, numExtensions, newExt, numPaths, pathsParam, ref numPathsApplied, ref filterRulesId, timeoutMs);

            // Transcribe results
            TranscribePathsResults(pathsParam, paths);

            return ret;
        }

        /// <summary>
        ///   <para>Sets extension and path filter rules.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_POINTER"/> if numExtensions is greater than 0 while extensions is NULL or numPaths is greater than 0 while paths is NULL.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_PATH"/> if one of the supplied paths is invalid.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if a request times out.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if filter rules were successfully set.</para>
        ///   </returns>
        ///   <param name="excludeExtensions">
        ///   <para>Determines whether extensions are treated as filters or exclusions.</para>
        ///   </param>
        ///   <param name="numExtensions">
        ///   <para>Number of extensions in extensions array.</para>
        ///   </param>
        ///   <param name="extensions">
        ///   <para>Array of extensions filter or exclude.</para>
        ///   </param>
        ///   <param name="numPaths">
        ///   <para>Number of paths in paths array.</para>
        ///   </param>
        ///   <param name="paths">
        ///   <para>Array of path filter rules.</para>
        ///   </param>
        ///   <param name="numPathsApplied">
        ///   <para>Number of paths applied.</para>
        ///   </param>
        ///   <param name="timeoutMs">
        ///   <para>Timeout in milliseconds before failure.</para>
        ///   </param>
        public EPSecStatus SetFilterRules(bool excludeExtensions, UInt16 numExtensions, String[] extensions, UInt16 numPaths, EPSecFilterPathRule[] paths, ref UInt16 numPathsApplied, UInt32 timeoutMs)
        {
            EPSec.EPSecString[] newExt = MakeExtensions(extensions);
            EPSec.EPSecFilterPathRule[] pathsParam = MakeFilterRules(paths);

            EPSecStatus ret = EPSec.SetFilterRules(excludeExtensions, numExtensions, newExt, numPaths, pathsParam, ref numPathsApplied, timeoutMs);

            // Transcribe results
            TranscribePathsResults(pathsParam, paths);

            return ret;
        }

        /////////////////////////////////////////
        // OA Mode
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Sets the mode of Optimized Access (OA) for guest scans of VMs being powered on. The default mode is EPSEC_OA_ENABLED.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_INVALID_PARAMETER"/> if mode is not a valid enum value.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if OA mode was successfully set.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if called before initialization.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_SUPPORTED"/> if the enabling or disabling of OA is not possible on the current platform.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if the set OA mode request times out.</para>
        ///   </returns>
        ///   <param name="mode">
        ///   <para>Mode with which OA should be set.</para>
        ///   </param>
        public EPSecStatus SetOAMode(EPSecOAMode mode)
        {
            return EPSec.SetOAMode(mode, IntPtr.Zero);
        }

        /////////////////////////////////////////
        // Guest Cache Purge
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Purges Guest Cache.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if a request times out.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if cache was successfully purged.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if initialization not run yet.</para>
        ///   </returns>
        public EPSecStatus GuestCachePurge()
        {
            return EPSec.GuestCachePurge();
        }

        /////////////////////////////////////////
        // Guest Cache Max Size
        /////////////////////////////////////////

        /// <summary>
        ///   <para>Sets maximum size of Guest Cache and returns the previous maximum cache size.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if a request times out.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if maximum cache size was successfully set.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if initialization not run yet.</para>
        ///   </returns>
        ///   <param name="size">
        ///   <para>Maximum size of Guest Cache.</para>
        ///   </param>
        ///   <param name="prevSize">
        ///   <para>Previous maximum size of Guest Cache will be set here.</para>
        ///   </param>
        public EPSecStatus GuestCacheSetMaxSize(uint size, ref uint prevSize)
        {
            return EPSec.GuestCacheSetMaxSize(size, ref prevSize);
        }

        /// <summary>
        ///   <para>Sets maximum size of Guest Cache.</para>
        ///   </summary>
        ///   <returns>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_TIMEOUT"/> if a request times out.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_SUCCESS"/> if maximum cache size was successfully set.</para>
        ///   <para><see cref="EPSecStatus.EPSEC_ERROR_NOT_INITIALIZED"/> if initialization not run yet.</para>
        ///   </returns>
        ///   <param name="size">
        ///   <para>Maximum size of Guest Cache.</para>
        ///   </param>
        public EPSecStatus GuestCacheSetMaxSize(uint size)
        {
            return EPSec.GuestCacheSetMaxSize(size, IntPtr.Zero);
        }

        #endregion IEPSecApi members

        #region Inner class interfaces

        /// <summary>
        /// Interface for a class that converts a byte array into a structured format.  
        /// </summary>
        public interface IContextHandler
        {
            object ParseContext(EPSecFileEventContext context);
        }

        #endregion Inner class interfaces

        public static EPSecApi instance = new EPSecApi();       // The EPSec interface instance singleton.
    }
}
