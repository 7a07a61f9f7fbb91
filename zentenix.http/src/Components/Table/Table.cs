using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.http.Components.Table
{
	/// <summary>
	/// Represents a HTML table.
	/// </summary>
	public class Table : HTMLComponent
	{
        #region Members

        private DivDeferred _wrapperDiv;

        #endregion

        /// <summary>
        /// Gets the buffer used to populate the component overlay when it is enabled.
        /// </summary>
        public StringBuilder OverlayBuilder { get; set; } = new StringBuilder();

        public override string ComponentTag => "table";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Table"/> is responsive.
        /// </summary>
        /// <remarks>For responsive layouts, ensure that the <see cref="Table"/> is within a parent element that uses <c>.table-responsive</c>.</remarks>
        public bool Responsive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include an overlay element for the <see cref="Table"/>.
        /// </summary>
        public bool IncludeOverlay { get; set; }

        /// <summary>
        /// When the <see cref="IncludeOverlay"/> flag is set, gets or sets a value indicating whether to include the "show" class to display the overlay by default.
        /// </summary>
        public bool DisplayOverlay { get; set; }

        /// <summary>
        /// Gets or sets any additional class to be applied to the component overlay.
        /// </summary>
        public string OverlayClass { get; set; }

        /// <summary>
        /// Gets any caption to include at the top of the <see cref="Table"/>.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to define the container with a minimum height of 200px.
        /// </summary>
        public bool ContainerMinHeightLarge { get; set; }

        /// <summary>
        /// Gets or sets the scrolling configuration.
        /// </summary>
        public zentenix.http.Components.Layout.ScrollContainer.ScrollConfig ScrollConfig { get; set; }

		/// <summary>
		/// Gets or sets a value indicating if the table is sortable.
		/// </summary>
		public bool Sortable { get; set; }

        /// <summary>
        /// Gets or sets the sorted column.
        /// </summary>
        public int SortColumn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if the table sort direction is ascending or descending.
        /// </summary>
        public bool SortAscending { get; set; } = true;

        /// <summary>
        /// Gets the value of the current header column.
        /// </summary>
        /// <remarks>For internal use only.</remarks>
        internal int CurrentHeaderIndex { get; set; }

		/// <summary>
		/// Gets or sets a value indicating if table rows are selectable.
		/// </summary>
        public bool Selectable { get; set; }

        /// <summary>
        /// Values indicating whether the header, body and footer sections have been started.
        /// </summary>
        private bool headerStarted, bodyStarted, footerStarted;
        /// <summary>
        /// Rows are only disposed on close if they have been added to this register.
        /// </summary>
        private List<Row> _rowRegister = new List<Row>();

        public Table(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            this.Responsive = false;
            this.IncludeOverlay = false;
            this.DisplayOverlay = false;
            this.ScrollConfig = Layout.ScrollContainer.ScrollConfig.NoScroll;
        }

        /// <summary>
        /// The wrapper div is opened before the table tag so that it encloses the table; it is
        /// closed in Dispose.
        /// </summary>
        protected override void PreInitialise()
        {
            base.PreInitialise();
            this.Attributes.AddClass("table");
            // The wrapper is only created when a responsive, overlay or scrolling option needs a
            // container to carry its classes.
            if (this.Responsive || this.IncludeOverlay || this.ScrollConfig != Layout.ScrollContainer.ScrollConfig.NoScroll)
            {
                _wrapperDiv = new DivDeferred(internalStringBuilder);
                if (this.Responsive)
                {
                    _wrapperDiv.Attributes.AddClass("table-responsive");
                }
                if (this.IncludeOverlay)
                {
                    _wrapperDiv.Attributes.AddClass("table-overlay-container");
                    if (!string.IsNullOrWhiteSpace(this.OverlayClass))
                    {
                        _wrapperDiv.Attributes.AddClass(this.OverlayClass);
                    }
                }
                // The minimum-height class only has effect when one of the other options has
                // already created the wrapper.
                if (this.ContainerMinHeightLarge)
                {
                    _wrapperDiv.Attributes.AddClass("mh-200");
                }
                switch (this.ScrollConfig)
                {
                    default:
                        break;
                    case Layout.ScrollContainer.ScrollConfig.ScrollY_MaxHeight_200:
                        _wrapperDiv.Attributes.AddClass("scroll-y-mh-200");
                        break;
                    case Layout.ScrollContainer.ScrollConfig.ScrollY_MaxHeight_400:
                        _wrapperDiv.Attributes.AddClass("scroll-y-mh-400");
                        break;
                    case Layout.ScrollContainer.ScrollConfig.ScrollY_MaxHeight_600:
                        _wrapperDiv.Attributes.AddClass("scroll-y-mh-600");
                        break;
                }
                _wrapperDiv.Initialise();
            }
            if (this.Sortable)
			{
                this.Attributes.AddClass("sortable");
            }
			if (this.Selectable)
			{
				this.Attributes.AddClass("selectable");
			}
		}

        protected override void PostInitialise()
        {
            base.PostInitialise();

            if (!string.IsNullOrWhiteSpace(Caption))
            {
                // The caption is appended without encoding and has to follow the opening table
                // tag.
                internalStringBuilder.Append("<caption>" + Caption + "</caption>");
            }
        }

        /// <summary>
        /// Open rows are closed first, and the sections after them, so every tr ends inside its
        /// section before the table tag closes.
        /// </summary>
        protected override void PreClose()
        {
            base.PreClose();
            // check row builders
            if (_rowRegister.Count > 0)
            {
                foreach (Row r in _rowRegister)
                {
                    if (r != null && !r.Closed)
                    {
                        r.Dispose();
                    }
                }
            }
            checkHeaderEnded();
            checkBodyEnded();
            checkFooterEnded();
        }

		/// <summary>
		/// The overlay and wrapper are written after the table closes, so the overlay sits beside
		/// the table inside the wrapper.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (this.IncludeOverlay && this.OverlayBuilder != null && this.OverlayBuilder.Length > 0)
			{
				string divClass = "table-overlay";
                if (this.DisplayOverlay)
                {
                    divClass += " show";
                }
                using (Div overlay = new Div(internalStringBuilder, new ComponentAttributes(null, null, new string[] { divClass })))
				{
					overlay.Append(this.OverlayBuilder.ToString());
				}
				// Clearing the overlay buffer means it is written only once.
				this.OverlayBuilder = null;
			}
            if (_wrapperDiv != null)
            {
                _wrapperDiv.Dispose();
                _wrapperDiv = null;
            }
		}

		private void checkHeaderStarted()
		{
			if (!headerStarted)
			{
				headerStarted = true;
                internalStringBuilder.Append("<thead>");
			}
		}

		private void checkHeaderEnded()
		{
			if (headerStarted)
			{
				headerStarted = false;
				internalStringBuilder.Append("</thead>");
			}
		}

		private void checkBodyStarted()
		{
			if (!bodyStarted)
			{
				bodyStarted = true;
                internalStringBuilder.Append("<tbody>");
			}
		}

		private void checkBodyEnded()
		{
			if (bodyStarted)
			{
				bodyStarted = false;
				internalStringBuilder.Append("</tbody>");
			}
		}

		private void checkFooterStarted()
		{
			if (!footerStarted)
			{
				footerStarted = true;
                internalStringBuilder.Append("<tfoot>");
			}
		}

		private void checkFooterEnded()
		{
			if (footerStarted)
			{
				footerStarted = false;
				internalStringBuilder.Append("</tfoot>");
			}
		}

		public Row AddHeader(ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			// Opens thead the first time only; later header rows go into the same section.
			checkHeaderStarted();
            return new Row(internalStringBuilder, attributes) { Parent = this, HeaderRow = true };
		}

		public Row AddHeader(ComponentAttributes attributes = null, params string[] headerCells)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			checkHeaderStarted();
			Row row = new Row(internalStringBuilder, attributes) { Parent = this, HeaderRow = true };
			row.AddCells(headerCells);
			return row;
		}

		public Row AddRow(ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			// Starting the body closes any open thead first, which keeps the sections in order.
			checkHeaderEnded();
			checkBodyStarted();
			return new Row(internalStringBuilder, attributes) { Parent = this };
		}

		public Row AddRow(ComponentAttributes attributes, params string[] cells)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			checkHeaderEnded();
			checkBodyStarted();
			Row row = new Row(internalStringBuilder, attributes) { Parent = this };
			row.AddCells(cells);
			return row;
		}

		/// <summary>
		/// Parent is already set by the overload called here, so assigning it again changes
		/// nothing.
		/// </summary>
		public Row AddRow(params string[] cells)
		{
			var row = AddRow(new ComponentAttributes(), cells);
			row.Parent = this;
			return row;
		}

		/// <summary>
		/// Closes the current tbody if one is open and starts another, allowing several body
		/// groups. It does not initialise the table or close thead.
		/// </summary>
		public void StartNewBody()
		{
			if (bodyStarted)
			{
				internalStringBuilder.Append("</tbody>");
			}
			internalStringBuilder.Append("<tbody>");
			bodyStarted = true;
		}

		public void AddEmptyRows(int rowCount, int colCount)
		{
			if (!Initialised)
			{
				Initialise();
			}
			// A zero or negative count in either dimension adds nothing, but the table is still
			// initialised.
			if (rowCount <= 0 || colCount <= 0)
			{
				return;
			}
			checkHeaderEnded();
			checkBodyStarted();
			for (int i = 0; i < rowCount; i++)
			{
				// Each row is disposed once its cells are appended, so the output stays in order.
				var row = this.AddRow(new ComponentAttributes(null, null, new string[] { "row-empty" }));
				for (int j = 0; j < colCount; j++)
				{
					row.AddCell("&nbsp;");
				}
				row.Dispose();
			}
		}

		/// <summary>
		/// The returned row has no Parent, so it does not take part in sorting or header indexing.
		/// </summary>
		public Row AddFooter(ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			checkHeaderEnded();
			checkBodyEnded();
			checkFooterStarted();
			return new Row(internalStringBuilder, attributes);
		}

		/// <summary>
		/// Writes an empty tbody; if a body is already open, it is simply closed.
		/// </summary>
		public void InsertEmptyBody()
		{
			checkBodyStarted();
			checkBodyEnded();
		}
	}
}
