/*
 * Base for resources that answer with a JSON object serialised from the resource itself. Build
 * runs the shared pipeline and then, unless an access or CSRF failure cleared continueToLoadData,
 * calls LoadData and fills in a default Title from Result. Any exception from LoadData is logged
 * and turned into a failed result that carries the exception message. The failure hooks return
 * true instead of throwing, so they mark the result as failed rather than abort the request.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using zentenix.log;

namespace zentenix.http.DResource
{
    [DataContract]
    public abstract class DynamicJSONResource : DynamicResource
    {
        /// <summary>
        /// Only members marked DataMember, here and in subclasses, appear in the JSON, because the
        /// serializer is built for the runtime type.
        /// </summary>
        [DataMember]
        public bool Result { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Left empty, so the pipeline's pre-authorisation step does nothing for these resources.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            // Not used in this style of resource.
        }

        private bool continueToLoadData = true;

        /// <summary>
        /// The StatusCode setter fills StatusMessage, which the next line then overwrites with
        /// fixed text. A Message that is already set is kept.
        /// </summary>
        protected override bool AccessDenied()
        {
            Result = false;
            StatusCode = System.Net.HttpStatusCode.Unauthorized;
            StatusMessage = "401 Unauthorized";
            if (string.IsNullOrWhiteSpace(Message))
            {
                Message = Builder.GetLanguageString("label_PermissionDenied");
            }
            continueToLoadData = false;
            return true;
        }

        /// <summary>
        /// Unlike AccessDenied, this leaves the status code untouched, and it replaces Title and
        /// Message only when no Message is set yet.
        /// </summary>
        protected override bool CSRFFailed()
        {
            Result = false;
            if (string.IsNullOrWhiteSpace(Message))
            {
                Title = Builder.GetLanguageString("label_InvalidRequest");
                Message = Builder.GetLanguageString("label_InvalidRequest_CSRFFailed");
            }
            continueToLoadData = false;
            return true;
        }

        protected abstract void LoadData();

        public override string Build()
        {
            base.Build();

            if (continueToLoadData)
            {
                try
                {
                    LoadData();
                    // The default Title comes from Result; for example, Result true with no Title
                    // gives label_Success.
                    if (string.IsNullOrWhiteSpace(Title))
                    {
                        if (Result)
                        {
                            Title = Builder.GetLanguageString("label_Success");
                        }
                        else
                        {
                            Title = Builder.GetLanguageString("label_Failed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception processing JSON request.", ex);
                    Title = Builder.GetLanguageString("label_Failed");
                    // The exception text is appended to the localised message and sent back in the
                    // JSON.
                    Message = Builder.GetLanguageString("error_AnErrorOccurred") + ": " + ex.Message;
                    Result = false;
                }
            }

            // Runs on every path, so a failed check still returns a JSON body.
            return SerializeData();
        }

        protected virtual string SerializeData()
        {
            // Serialize this object to JSON and return as a string.
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(this.GetType());
                serializer.WriteObject(ms, this);
                // Rewinds after writing; without this, ReadToEnd would start at the end and return
                // an empty string.
                ms.Position = 0;
                using (StreamReader reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
