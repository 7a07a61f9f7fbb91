using System;
using System.Runtime.Serialization;
using zentenix.http;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.JSON.Localization
{
    using zentenix.lapsui.service.Ajax.Passwords;

    [DResourceAttr("get-language-string.json", 2, 1)]
    [DataContract]
    internal class GetLanguageString : DynamicJSONResourceEx
    {
        private String resourceName { get; set; }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            this.resourceName = Builder.RequestData.GetString( "r", stringFilterType: FilterType.Anything, flags: FilterFlags.ForLanguage );
        }

        protected override void LoadData()
        {
            Result = false;

            // Validate inputs

            if ( String.IsNullOrWhiteSpace( this.resourceName ) )
                return;

            // Attempt to load the resource

            String value = Builder.GetLanguageString( this.resourceName, false );

            if ( String.IsNullOrWhiteSpace( value ) ||    // No string found
                 String.Equals( value, this.resourceName, StringComparison.OrdinalIgnoreCase ) ||    // Unrecognised resource returns with the same string as was looked up (the program should be handling these issues but this is a back stop)
                 String.Equals( value, "NullReference", StringComparison.OrdinalIgnoreCase ) )    // Unrecognised resource returns NullReference
                return;
             
            // Resource found

            this.Message = value;
            this.Result = true;
        }
    }
}
