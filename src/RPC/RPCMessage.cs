/*
 * Parses a whole message into a header and a typed body, and writes it back. SetPayload records
 * the input length and reads the header. GetApplicationType then maps the header's service type,
 * service request and category to an ApplicationType, and the switch creates the matching body
 * class and lets it read the rest of the same buffer. Types with no case there leave
 * applicationPayload null and still return true. GetPayload concatenates the header bytes and,
 * when present, the body bytes. Because GetApplicationType reads only header fields, the header
 * must be read or set before it is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCMessage : RPCBasic
    {
        /// <summary>
        /// Members count up from Undefined = 0 to ReadInterfaceRequest = 25. ReadInterfaceResponse
        /// is pinned to 32, so the following members run from 33 to 41 (GetDeviceIdResponse is 40,
        /// SetDeviceIdRequest 41), and SetDeviceIdResponse is pinned to 48. Inserting a member
        /// before a pinned one changes every value after it, up to the next pin.
        /// </summary>
        public enum ApplicationType {
            Undefined, ReadLogItemsRequest, ReadLogDataRequest, ReadParameterValuesRequest, WriteParameterValuesRequest, 
            ReadAlarmHistoryRequest, BasicEKCAuthorizationRequest, EndBasicEKCAuthorizationRequest, ReadLogItemsResponse, 
            ReadLogDataResponse, ReadParameterValuesResponse, WriteParameterValuesResponse, ReadAlarmHistoryResponse, 
            BasicEKCAuthorizationResponse, EndBasicEKCAuthorizationResponse, ReadFileRequest, ReadFileProperties, WriteFileRequest, 
            ReadDirectoryRequest, DataRWFile, AckRWFile, ErrorRWFile, TestServiceRequest, TestServiceResponse, ErrorResponse, 
            ReadInterfaceRequest, ReadInterfaceResponse = 32, ReadStatusRequest, ReadStatusResponse, WinkRequest, WinkResponse, 
            TimeSyncRequest, TimeSyncResponse, GetDeviceIdRequest, GetDeviceIdResponse, SetDeviceIdRequest, SetDeviceIdResponse   = 48 };

        /// <summary>
        /// Starts at 524 and is overwritten by SetPayload with the size of the whole input array,
        /// taken before the header is read.
        /// </summary>
        public int Length;
        /// <summary>
        /// Created once and reused on every SetPayload call; GetApplicationType reads its service
        /// type, service request and category.
        /// </summary>
        public RPCLTMessageHeader messageHeader;
        /// <summary>
        /// After SetPayload this is null or an instance of the class chosen for the header's
        /// ApplicationType.
        /// </summary>
        public RPCBasic applicationPayload;

        public RPCMessage()
        {
            messageHeader = new RPCLTMessageHeader();
            // The header exists from construction, so GetApplicationType and GetPayload can be
            // called before any parse, while the body starts null.
            Length = 524;
        }

        /// <summary>
        /// The body is cleared first, so an unmatched type or a header that fails to read does not
        /// leave the previous message's body in place. A body that fails to read returns false but
        /// stays assigned, partly filled.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            Length = in_payload.Length;
            applicationPayload = null;
            // The header must be read before the switch, since it is the only input to
            // GetApplicationType.
            if (!messageHeader.SetPayload(ref in_payload)) { return false; }

            // Each case passes the same buffer on by reference after the header has read from it.
            // For example, a header that maps to ReadLogDataResponse hands the remaining bytes to
            // RPCLTReadLogDataResponse.
            switch (GetApplicationType())
            {
                case ApplicationType.ReadAlarmHistoryRequest:
                    applicationPayload = new RPCLTReadAlarmHistoryRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadAlarmHistoryResponse:
                    applicationPayload = new RPCLTReadAlarmHistoryResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadLogItemsRequest:
                    applicationPayload = new RPCLTReadLogItemsRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadLogItemsResponse:
                    applicationPayload = new RPCLTReadLogItemsResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadLogDataRequest:
                    applicationPayload = new RPCLTReadLogDataRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadLogDataResponse:
                    applicationPayload = new RPCLTReadLogDataResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadParameterValuesRequest:
                    applicationPayload = new RPCReadParameterValuesRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadParameterValuesResponse:
                    applicationPayload = new RPCLTReadParameterValuesResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.WriteParameterValuesRequest:
                    applicationPayload = new RPCWriteParameterValuesRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.WriteParameterValuesResponse:
                    applicationPayload = new RPCWriteParameterValuesResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.BasicEKCAuthorizationRequest:
                    applicationPayload = new RPCBasicEKCAuthorizationRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.BasicEKCAuthorizationResponse:
                    applicationPayload = new RPCLTBasicEKCAuthorizationResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.EndBasicEKCAuthorizationRequest:
                    applicationPayload = new RPCEndBasicEKCAuthorizationRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.EndBasicEKCAuthorizationResponse:
                    applicationPayload = new RPCEndBasicEKCAuthorizationResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                // GetApplicationType gives ReadFileRequest for request 1 and WriteFileRequest for
                // request 3 whatever the category, so replies with those numbers are parsed with
                // these same request classes.
                case ApplicationType.ReadFileRequest:
                    applicationPayload = new RPCReadFileRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadFileProperties:
                    applicationPayload = new RPCFileProperties();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                // Acknowledgement and error types also come from the request number alone, so each
                // class here parses its messages in either direction.
                case ApplicationType.AckRWFile:
                    applicationPayload = new RPCAckRWFile();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ErrorRWFile:
                    applicationPayload = new RPCErrorReadFile();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.DataRWFile:
                    // The DataRWFile and test service bodies are the only ones built with a
                    // constructor argument; the number is passed through unchanged.
                    applicationPayload = new RPCDataRWFile(508);
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.WriteFileRequest:
                    applicationPayload = new RPCLTWriteFileRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                // Test service requests and responses use the same body class with the same
                // constructor argument.
                case ApplicationType.TestServiceRequest:
                    applicationPayload = new RPCTestService(512);
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.TestServiceResponse:
                    applicationPayload = new RPCTestService(512);
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ErrorResponse:
                    applicationPayload = new RPCErrorResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadInterfaceResponse:
                    applicationPayload = new RPCReadInterfaceResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.ReadStatusResponse:
                    applicationPayload = new RPCReadStatusInfoResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.GetDeviceIdResponse:
                    applicationPayload = new RPCGetDeviceIdResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.SetDeviceIdRequest:
                    applicationPayload = new RPCSetDeviceIdRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.SetDeviceIdResponse:
                    applicationPayload = new RPCSetDeviceIdResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.TimeSyncRequest:
                    applicationPayload = new RPCTimeSyncRequest();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.TimeSyncResponse:
                    applicationPayload = new RPCTimeSyncResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                case ApplicationType.WinkResponse:
                    applicationPayload = new RPCWinkResponse();
                    if (!applicationPayload.SetPayload(ref in_payload)) { return false; }
                    break;
                // Reached for Undefined, ReadDirectoryRequest, ReadInterfaceRequest,
                // ReadStatusRequest, WinkRequest and GetDeviceIdRequest. These end with no body
                // and SetPayload still returns true.
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Header bytes always come first; a message whose type had no body class writes the header
        /// alone.
        /// </summary>
        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(messageHeader.GetPayload());
            if (applicationPayload != null)
            payload.AddRange(applicationPayload.GetPayload());
            return payload.ToArray();
        }

        /// <summary>
        /// Returns Undefined unless a case below matches. The service type and request number
        /// select the case, and for most pairs the header's category splits request from response.
        /// For example, service type Data with request 6 and category Request gives
        /// WriteParameterValuesRequest, while any other category gives
        /// WriteParameterValuesResponse.
        /// </summary>
        public ApplicationType GetApplicationType()
        {
            ApplicationType retval = ApplicationType.Undefined;
            // A raw service type with no matching case falls to default and yields Undefined.
            RPCMessageHeader.ServiceType serviceType = (RPCMessageHeader.ServiceType)messageHeader.serviceType.GetValue();
            byte serviceRequest = messageHeader.serviceRequest.GetValue();

            switch (serviceType)
            {
                // Only request 1 is mapped here, and a category that is neither Request nor
                // Response leaves the result Undefined.
                case RPCMessageHeader.ServiceType.AlarmData:
                    if (serviceRequest == 1)
                    {
                        if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                        {
                            retval = ApplicationType.ReadAlarmHistoryRequest;
                        }
                        else if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Response)
                        {
                            retval = ApplicationType.ReadAlarmHistoryResponse;
                        }
                    }
                    break;
                // Here any category other than Request counts as a response, unlike the alarm
                // branch; request numbers other than 2 and 3 stay Undefined.
                case RPCMessageHeader.ServiceType.LogData:
                    switch (serviceRequest)
                    {
                        case 2: //LogItems
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ReadLogItemsRequest;
                            }
                            else
                                retval = ApplicationType.ReadLogItemsResponse;
                            break;
                        case 3: //LogData
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ReadLogDataRequest;
                            }
                            else
                                retval = ApplicationType.ReadLogDataResponse;
                            break;
                    }
                    break;
                // Requests 1, 3, 5, 6 and 7 map to one type each whatever the category, and only
                // request 4 looks at it; other numbers stay Undefined.
                case RPCMessageHeader.ServiceType.File:
                    switch (serviceRequest)
                    {
                        case 1:
                            retval = ApplicationType.ReadFileRequest;
                            break;
                        case 3:
                            retval = ApplicationType.WriteFileRequest;
                            break;
                        case 4:
                            retval = ApplicationType.ReadDirectoryRequest;
                            // A request-4 message that is not a Request maps to
                            // ReadFileProperties, so the reply to a directory read is parsed as
                            // file properties.
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request) { retval = ApplicationType.ReadDirectoryRequest; }
                            else { retval = ApplicationType.ReadFileProperties; }
                            break;
                        case 5:
                            retval = ApplicationType.DataRWFile;
                            break;
                        case 6:
                            retval = ApplicationType.AckRWFile;
                            break;
                        case 7:
                            retval = ApplicationType.ErrorRWFile;
                            break;
                    }
                    break;
                // Only requests 4 and 6 are mapped, and every category other than Request gives
                // the response type.
                case RPCMessageHeader.ServiceType.Data:
                    switch (serviceRequest)
                    {
                        case 4: //ReadParameterValues
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ReadParameterValuesRequest;
                            }
                            else
                            {
                                retval = ApplicationType.ReadParameterValuesResponse;
                            }
                            break;
                        case 6: //WriteParameterValues
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.WriteParameterValuesRequest;
                            }
                            else
                            {
                                retval = ApplicationType.WriteParameterValuesResponse;
                            }
                            break;
                    }
                    break;
                // Requests 1 and 2 map to the authorization and end-authorization pairs, and a
                // category other than Request gives the response type.
                case RPCMessageHeader.ServiceType.Authorization:
                    switch (serviceRequest)
                    {
                        case 1: //Authorize
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.BasicEKCAuthorizationRequest;
                            }
                            else
                            {
                                retval = ApplicationType.BasicEKCAuthorizationResponse;
                            }
                            break;
                        case 2: //EndSession
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.EndBasicEKCAuthorizationRequest;
                            }
                            else
                            {
                                retval = ApplicationType.EndBasicEKCAuthorizationResponse;
                            }
                            break;
                    }
                    break;
                // Only request 1 is mapped, split into the request and response types by category.
                case RPCMessageHeader.ServiceType.TestService:
                    switch (serviceRequest)
                    {
                        case 1: //TestService

                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.TestServiceRequest;
                            }
                            else
                            {
                                retval = ApplicationType.TestServiceResponse;
                            }
                            break;
                    }
                    break;
                // Only request 1 in a category other than Request maps to ErrorResponse; an error
                // marked as a request stays Undefined, so SetPayload reads no body for it.
                case RPCMessageHeader.ServiceType.Error:
                    switch (serviceRequest)
                    {
                        case 1: //Error

                            if (messageHeader.GetMessageCategory() != RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ErrorResponse;
                            }
                            break;
                    }
                    break;
                // Requests 1, 2, 3, 5, 6 and 7 each split into a request and a response type by
                // category, while request 4 and any other number reach default and stay Undefined.
                // For example, request 7 with a Response category gives SetDeviceIdResponse, whose
                // value is 48.
                case RPCMessageHeader.ServiceType.DeviceIdentification:
                    switch (serviceRequest)
                    {
                        case 1: //ReadInterface
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ReadInterfaceRequest;
                            }
                            else
                            {
                                retval = ApplicationType.ReadInterfaceResponse;
                            }
                            break;
                        case 2: //ReadStatus
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.ReadStatusRequest;
                            }
                            else
                            {
                                retval = ApplicationType.ReadStatusResponse;
                            }
                            break;
                        case 3: //Wink
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.WinkRequest;
                            }
                            else
                            {
                                retval = ApplicationType.WinkResponse;
                            }
                            break;
                        case 5: //TimeSync
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.TimeSyncRequest;
                            }
                            else
                            {
                                retval = ApplicationType.TimeSyncResponse;
                            }
                            break;
                        case 6: //GetDeviceId
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.GetDeviceIdRequest;
                            }
                            else
                            {
                                retval = ApplicationType.GetDeviceIdResponse;
                            }
                            break;
                        case 7:
                            if (messageHeader.GetMessageCategory() == RPCLTMessageHeader.MessageCategory.Request)
                            {
                                retval = ApplicationType.SetDeviceIdRequest;
                            }
                            else
                            {
                                retval = ApplicationType.SetDeviceIdResponse;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                // Named but not mapped, so event log messages give Undefined and carry no parsed
                // body.
                case RPCMessageHeader.ServiceType.EventLog:
                    break;
                default:
                    break;
            }

            return retval;
        }
    }
}
