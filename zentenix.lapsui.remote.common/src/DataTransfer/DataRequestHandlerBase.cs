/*
 * Server-side base for incoming requests. LoadData unpacks the d form field, deserialises it into
 * a DataRequestBase and hands it to the subclass's ProcessRequestPayload. The subclass records its
 * outcome on this same object through SetResultMessage, so its StatusCode, StatusMessage, Message
 * and Result carry the result of the request.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Text;

using zentenix.log;

namespace zentenix.lapsui.remote.common.DataTransfer
{
    [DataContract]
    public abstract class DataRequestHandlerBase : DataTransferBase
    {
        protected abstract void ProcessRequestPayload(DataRequestBase request);

        protected enum ResultCode
        {
            OK,
            IncorrectRequestType,
            InsufficientData,
            DecryptionFailed,
            SignatureCouldNotBeValidated,
            ClientNotRecognised
        }

        protected void SetResultMessage(ResultCode code)
        {
            // Result is reset first, so every code except OK leaves it false. A code not listed
            // changes nothing else and keeps the earlier status fields.
            Result = false;

            switch (code)
            {
                case ResultCode.OK:
                    Result = true;
                    StatusCode = HttpStatusCode.OK;
                    StatusMessage = "OK";
                    break;
                case ResultCode.IncorrectRequestType:
                    StatusCode = HttpStatusCode.BadRequest;
                    StatusMessage = "Bad Request";
                    Message = "Wrong destination";
                    break;
                case ResultCode.InsufficientData:
                    StatusCode = HttpStatusCode.BadRequest;
                    StatusMessage = "Bad Request";
                    Message = "Expected data not found.";
                    break;
                case ResultCode.DecryptionFailed:
                    StatusCode = HttpStatusCode.BadRequest;
                    StatusMessage = "Bad Request";
                    Message = "Invalid or corrupt request.";
                    break;
                case ResultCode.SignatureCouldNotBeValidated:
                    StatusCode = HttpStatusCode.BadRequest;
                    StatusMessage = "Bad Request";
                    Message = "Request could not be validated.";
                    break;
                case ResultCode.ClientNotRecognised:
                    StatusCode = HttpStatusCode.Forbidden;
                    StatusMessage = "Forbidden";
                    Message = "Unrecognised client rejected.";
                    break;
                default:
                    break;
            }
        }

        protected override void LoadData()
        {
            // Defaults to 500, so a subclass that returns without calling SetResultMessage reports
            // failure rather than success.
            Result = false;
            StatusCode = HttpStatusCode.InternalServerError;
            StatusMessage = "Internal Server Error";

            if (Builder.RequestData.ContainsKey("d") == false)
            {
                StatusCode = HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                Message = "Insufficient data";
                return;
            }

            // Decoding happens before the try, so a FormatException from malformed Base64 leaves
            // LoadData instead of reaching the catch below.
            string json = Encoding.ASCII.GetString(Convert.FromBase64String(Builder.RequestData.GetString("d")));

            try
            {
                // Deserialize returns null on bad JSON. The type test also rejects a well-formed
                // message that is not a request. Both cases give 400.
                if (Deserialize(json) is DataRequestBase contents)
                {
                    ProcessRequestPayload(contents);
                }
                else
                {
                    StatusCode = HttpStatusCode.BadRequest;
                    StatusMessage = "Bad Request";
                    Message = "Invalid request";
                }
            }
            catch (Exception e)
            {
                // The exception is only logged; the caller receives a generic message with no
                // detail.
                Log.WriteException("Exception handling request.", e);

                StatusCode = HttpStatusCode.InternalServerError;
                StatusMessage = "Internal Server Error";
                Message = "An error occurred.";
            }
        }
    }
}
