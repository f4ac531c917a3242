/*
 * Turns the numeric ResponseCode of a server reply into an enum whose member values differ from
 * the server's numbers. The switch in getResponseCode is the only mapping between them, so casting
 * the raw number to the enum would give a different member.
 */
namespace CalbeRel.CableTracks
{
    public enum ResponseCode
    {
        Ok = 0, 
        InvalidRequest = 1, 
        DataAlreadyUploaded = 2, 
        StartCodeUnknown = 3, 
        StartCodeBlocked = 4, 
        NoDeviceFound = 5, 
        SenderNotFound = 6, 
        InvalidProcessID = 7, 
        UnknownError = 8,
        /// <summary>
        /// No server number maps here; the communication threads set Exception themselves when a
        /// request throws or a reply cannot be read.
        /// </summary>
        Exception = 9
    }

    public static class ResponseCodeUtils
    {
        public static ResponseCode getResponseCode(int response)
        {
            var responseCode = ResponseCode.UnknownError;

            switch (response)
            {
                case 0:
                    responseCode = ResponseCode.Ok;
                    break;
                case 1:
                    responseCode = ResponseCode.InvalidRequest;
                    break;
                case 2:
                    responseCode = ResponseCode.DataAlreadyUploaded;
                    break;
                // Server codes 10 to 13 become enum values 3 to 6; for example a reply code of 12
                // becomes NoDeviceFound, whose value is 5.
                case 10:
                    responseCode = ResponseCode.StartCodeUnknown;
                    break;
                case 11:
                    responseCode = ResponseCode.StartCodeBlocked;
                    break;
                case 12:
                    responseCode = ResponseCode.NoDeviceFound;
                    break;
                case 13:
                    responseCode = ResponseCode.SenderNotFound;
                    break;
                case 20:
                    responseCode = ResponseCode.InvalidProcessID;
                    break;
                case 100:
                    responseCode = ResponseCode.UnknownError;
                    break;
                // Code 100 and any number not listed, such as 3 or 7, give UnknownError.
                default:
                    responseCode = ResponseCode.UnknownError;
                    break;
            }
            
            return responseCode;
        }
    }
}
