/*
 * Renders Bootstrap page navigation from a start offset, a page size and a total item count.
 * PreInitialise clamps these inputs, and PostInitialise turns them into a numbered list of page
 * links. Each link is built from the shared page URI, with start and limit query parameters added
 * only when they differ from the defaults. With more than five pages, the pages far from the
 * current one collapse into a single disabled ellipsis on each side.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zentenix.http;
using zentenix.http.Components.Layout;
using static zentenix.system.ExtensionMethods.UriExtensions;


namespace zentenix.http.Components.Bootstrap
{
    public class Pagination : HTMLComponent
    {
        /// <summary>
        /// Offset of the current page's first item, clamped in PreInitialise.
        /// </summary>
        private long _start;
        /// <summary>
        /// Items per page; replaced by DefaultLimit when it is zero or negative.
        /// </summary>
        private long _limit;
        /// <summary>
        /// Total item count, used for clamping and to work out the number of pages.
        /// </summary>
        private long _total;
        /// <summary>
        /// Base URI for every page link; AddProperty adds query parameters to it.
        /// </summary>
        private Uri _pageUri;

        /// <summary>
        /// Setting PageURL replaces the URI and discards any parameters added earlier by
        /// AddProperty, so set it first.
        /// </summary>
        public string PageURL
        {
            get => _pageUri.ToString();
            set => _pageUri = new Uri(value, UriKind.RelativeOrAbsolute);
        }
        /// <summary>
        /// Used both as the fallback start and as the base that page offsets are counted from.
        /// </summary>
        public int DefaultStart;
        public Alignment Align;

        public string StartProperty = "start";
        public string LimitProperty = "limit";
        public int DefaultLimit = 50;
        private List<string> AdditionalProperties;

        public override string ComponentTag => "nav";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public Pagination(StringBuilder stringBuilder, long start, long limit, long total, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            _start = start;
            _limit = limit;
            _total = total;

            PageURL = "#";
        }

        /// <summary>
        /// Adds a query parameter that every page link will carry.
        /// </summary>
        public void AddProperty(string name, string value)
        {
            _pageUri = _pageUri.AddParameter(name, value);
        }
        protected override void PreInitialise()
        {
            base.PreInitialise();

            Attributes.AddCustomAttribute("aria-label", "Computer Pagination");

            if(_start < 0)
            {
                _start = DefaultStart;
            }

            // Pulls an out-of-range start back to the last item; for example, total 120 with start
            // 200 gives 119. With a total of 0 this gives -1.
            if (_start >= _total)
            {
                _start = _total - 1;
            }

            // The limit has to be positive because PostInitialise divides by it.
            if (_limit <= 0)
            {
                _limit = DefaultLimit;
            }

            Attributes.AddCustomAttribute("data-limit", _limit.ToString());
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (ListUnordered ul = new ListUnordered(internalStringBuilder, new ComponentAttributes(null,null,"pagination")))
            {
                switch (Align)
                {
                    case Alignment.Center:
                        ul.Attributes.AddClass("justify-content-center");
                        break;
                    case Alignment.Right:
                        ul.Attributes.AddClass("justify-content-end");
                        break;
                }

                ul.Initialise();

                // The page count rounds up: total 120 with limit 50 gives 3 pages. A total of 0
                // gives no pages, and the loop writes nothing.
                int numberThemes = (int)Math.Ceiling((decimal)_total / (decimal)_limit);
                // Current page number, counted from 1: start 100, DefaultStart 0 and limit 50 give
                // floor(2) + 1 = 3.
                int startPageIndex = (int)Math.Floor((decimal)(_start - DefaultStart) / (decimal)_limit) + 1;

                bool dotTrim = false;
                // Number of pages kept visible on each side of the current page before trimming
                // starts.
                int dotMask = 4;

                if (numberThemes > 5)
                {
                    dotTrim = true;
                }

                bool dotPlaced = false;
                bool dotLastPlaced = false;
                if (startPageIndex == 0)
                {
                    dotPlaced = true;
                }
                else if(startPageIndex == numberThemes-1)
                {
                    dotLastPlaced = true;
                }

                // Example with 20 pages and current page 10: page 1, an ellipsis in place of pages
                // 2 to 5, pages 6 to 14, an ellipsis in place of pages 15 to 19, then page 20. The
                // first and last pages are never trimmed.
                for (int index = 1; index <= numberThemes; index++)
                {
                    if (dotTrim)
                    {
                        if (index > 1 && index < startPageIndex - dotMask)
                        {
                            // Only the first trimmed page writes the ellipsis; the rest of that
                            // run is skipped.
                            if (dotPlaced)
                            {
                                continue;
                            }
                            dotPlaced = true;
                            using (ListItem li = new ListItem(internalStringBuilder, new ComponentAttributes(null,null,"page-item disabled")))
                            {
                                li.Initialise();
                                using (Span s = new Span(internalStringBuilder, new ComponentAttributes(null,null,"page-link disabled")))
                                {
                                    s.Attributes.AddCustomAttribute("tabindex", "-1");
                                    s.Append("...");
                                }
                            }
                            continue;
                        }
                        if (index < numberThemes && index > startPageIndex + dotMask)
                        {
                            if (dotLastPlaced)
                            {
                                continue;
                            }
                            dotLastPlaced = true;
                            using (ListItem li = new ListItem(internalStringBuilder, new ComponentAttributes(null, null, "page-item disabled")))
                            {
                                li.Initialise();
                                using (Span s = new Span(internalStringBuilder, new ComponentAttributes(null, null, "page-link disabled")))
                                {
                                    s.Attributes.AddCustomAttribute("tabindex", "-1");
                                    s.Append("...");
                                }
                            }
                            continue;
                        }
                    }

                    Uri pageUri = _pageUri;

                    // For example, page 3 with limit 50 and DefaultStart 0 gives 100.
                    long start = ((index - 1) * _limit) + DefaultStart;
                    // Omitted for the first page, so its link is the bare page URI.
                    if(start != DefaultStart)
                    {
                        // Falls back to "start" when StartProperty has been set to null;
                        // LimitProperty below works the same way.
                        pageUri = pageUri.AddParameter(StartProperty??"start", $"{start}");
                    }

                    if(_limit != DefaultLimit)
                    {
                        pageUri = pageUri.AddParameter(LimitProperty ?? "limit", $"{_limit}");
                    }

                    using (ListItem li = new ListItem(internalStringBuilder, new ComponentAttributes(null,null,"page-item")))
                    {
                        // The active class and the screen-reader text "(current)" mark the current
                        // page.
                        if(index == startPageIndex)
                        {
                            li.Attributes.AddClass("active");
                        }

                        li.Initialise();
                        using (Anchor a = new Anchor(internalStringBuilder, new ComponentAttributes(null,null,"page-link")))
                        {
                            a.Attributes.AddCustomAttribute("data-start", start.ToString());
                            a.HREF = pageUri.ToString();
                            a.Append(index.ToString());
                            if(index == startPageIndex)
                            {
                                a.Append(" <span class=\"sr-only\">(current)</span>");
                            }
                        }
                    }
                }
            }
        }
    }
}
