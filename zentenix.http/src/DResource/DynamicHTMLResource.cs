/*
 * Base for resources whose output is HTML. Build runs the shared login, CSRF and authorisation
 * pipeline, then always calls BuildHTML and returns the builder's HTML. Its failure hooks throw
 * UnauthorizedAccessException, so a failed check leaves Build by exception unless a subclass
 * overrides the hooks.
 */
using System;
using zentenix.http.Request;
using zentenix.system;
using ExtensionMethods = zentenix.system.ExtensionMethods;

namespace zentenix.http.DResource
{
    public abstract class DynamicHTMLResource : DynamicResource
    {
        public abstract void BuildHTML();

        /// <summary>
        /// The incoming ref values are ignored and overwritten. A missing start gives 0 and a
        /// missing limit gives defaultLimit. start is then raised to 0 and limit clamped to
        /// 0..maxLimit; for example, start=-5 and limit=500 give 0 and 200. filter is read as
        /// AlphaNumericOnly with TrimEnds and TrimCompress, and a blank result becomes null.
        /// </summary>
        protected void GetFilters(ref string filter, ref long start, ref long limit, long defaultLimit = 50, long maxLimit = 200)
        {
            if (Builder == null) { throw new NullReferenceException("Builder"); }
            if (Builder.RequestData == null) { throw new NullReferenceException("RequestData"); }

            filter = null;
            start = 0;
            limit = defaultLimit;
            if (Builder.RequestData.ContainsKey("filter"))
            {
                filter = Builder.RequestData.GetString("filter", null, PostDataType.Any, ExtensionMethods.FilterType.AlphaNumericOnly, ExtensionMethods.FilterFlags.TrimEnds | ExtensionMethods.FilterFlags.TrimCompress);
                if (string.IsNullOrWhiteSpace(filter)) { filter = null; }
            }

            start = Builder.RequestData.GetInt64("start", 0, PostDataType.Any);
            limit = Builder.RequestData.GetInt64("limit", defaultLimit, PostDataType.Any);

            if (start < 0) { start = 0; }
            if (limit < 0) { limit = 0; }
            else if (limit > maxLimit) { limit = maxLimit; }
        }

        protected override bool AccessDenied()
        {
            throw new UnauthorizedAccessException(String.Format(Builder.GetLanguageString("label_PermissionDenied_ToResource"), this.GetType().Name));
        }

        protected override bool CSRFFailed()
        {
            throw new UnauthorizedAccessException(Builder.GetLanguageString("label_InvalidRequest_CSRFFailed"));
        }

        public override string Build()
        {
            // The HTML returned by the base pipeline is discarded. BuildHTML runs even when the
            // pipeline skipped input processing.
            base.Build();
            BuildHTML();
            return Builder.GetHTML();
        }
    }
}
