/*
 * Builds one table row (tr) into the same StringBuilder as its table, adding cells, header cells,
 * checkboxes, radios and icon cells. Every helper opens a Cell on the shared buffer and disposes
 * it before returning, so cells are written in call order. HeaderRow decides whether plain cells
 * become th. When Parent is set, header cells read the table's sort settings and advance its
 * CurrentHeaderIndex. The caller must dispose the row to close it.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace zentenix.http.Components.Table
{
	/// <summary>
	/// Represents a table row.
	/// </summary>
	public class Row : HTMLComponent
	{
		/// <summary>
		/// The owning table. AddHeaderCell reads its Sortable, SortColumn and SortAscending values
		/// and advances its CurrentHeaderIndex; when this is null, none of that happens.
		/// </summary>
		public Table Parent { get; set; }

		public override string ComponentTag => "tr";

		protected override bool DeferredInit => true;

		public override bool HasClosingTag => true;

		/// <summary>
		/// When true, AddCell, AddCells and InitialiseCell produce th cells instead of td cells.
		/// </summary>
		public bool HeaderRow { get; set; }

		public Row(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
		}

		protected override void PreClose()
		{
			base.PreClose();
		}

		/// <summary>
		/// Initialises the row first so its opening tag comes before the cell. The cell is closed
		/// at the end of the using block.
		/// </summary>
		public void AddCell(string content, ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
            using (Cell c = new Cell(internalStringBuilder, attributes))
            {
				c.IsHeaderCell = this.HeaderRow;
				c.Append(content);
			}
		}

		/// <summary>
		/// Sets Title on the attributes object that is passed in, so a caller that reuses that
		/// object also carries the title into later cells.
		/// </summary>
		public void AddCell(string content, string title, ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				this.Initialise();
			}
			if (attributes == null)
			{
				attributes = new ComponentAttributes();
			}
			attributes.Title = title;
            using (Cell c = new Cell(internalStringBuilder, attributes))
            {
				c.IsHeaderCell = this.HeaderRow;
				c.Append(content);
			}
		}

		/// <summary>
		/// Always writes a th with scope="row", whatever HeaderRow is. The parent's header index is
		/// incremented afterwards in both branches, so column positions stay counted even for
		/// tables that are not sortable.
		/// </summary>
		public void AddHeaderCell(string content, ComponentAttributes attributes = null)
        {
            if (!Initialised)
            {
                Initialise();
            }
            // set attributes
            using (Cell c = new Cell(internalStringBuilder, attributes))
            {
                c.IsHeaderCell = true;
                c.Attributes.AddCustomAttribute("scope", "row");
				if (this.Parent != null && this.Parent.Sortable)
				{
					string sortClass = "";
					// Only the column whose index equals SortColumn gets a direction class. For
					// example, with SortColumn 2 and SortAscending true, the third AddHeaderCell
					// call gets sort-asc and the la_sort_down icon; every other column gets
					// la_sort.
					if (this.Parent.SortColumn == this.Parent.CurrentHeaderIndex)
					{
						sortClass = Parent.SortAscending ? "sort-asc" : "sort-desc";
						c.Attributes.AddClass(sortClass);
					}
					// The cell is initialised explicitly, so that it opens with its classes before
					// the anchor writes into the same buffer.
					c.Initialise();
					using (Anchor sortAnchor = new Anchor(internalStringBuilder, "#", new ComponentAttributes(null, null, new string[] { "sort-header" })))
					{
						sortAnchor.Attributes.AddCustomAttribute("data-index", this.Parent.CurrentHeaderIndex.ToString());
						switch (sortClass)
						{
							case "sort-asc":
								sortAnchor.Icon = Icons.LineAwesomeIcon.la_sort_down;
								break;
							case "sort-desc":
								sortAnchor.Icon = Icons.LineAwesomeIcon.la_sort_up;
								break;
							default:
								sortAnchor.Icon = Icons.LineAwesomeIcon.la_sort;
								break;
						}
						sortAnchor.Append(content);
					}
				}
				else
				{
					c.Append(content);
				}
            }
			if (Parent != null)
			{
				Parent.CurrentHeaderIndex++;
			}
        }

		/// <summary>
		/// Initialises the row, then returns an unopened cell on the shared buffer with
		/// IsHeaderCell taken from HeaderRow. The caller owns the cell and must dispose it to close
		/// it.
		/// </summary>
		public Cell InitialiseCell(ComponentAttributes attributes = null)
		{
			if (!Initialised)
			{
				Initialise();
			}
            return new Cell(internalStringBuilder, attributes)
            {
				IsHeaderCell = this.HeaderRow,
			};
		}

		/// <summary>
		/// The row is initialised even when cells is null or empty, so a row with no cells is still
		/// opened. Content is appended as given, one cell per string.
		/// </summary>
		public void AddCells(params string[] cells)
		{
			if (!Initialised)
			{
				Initialise();
			}
			if (cells == null || cells.Length == 0)
			{
				return;
			}
			foreach(string cellContent in cells)
			{
				using (Cell cell = InitialiseCell())
				{
					cell.IsHeaderCell = this.HeaderRow;
					cell.Append(cellContent);
				}
			}
		}

		/// <summary>
		/// The name, value and class values are HTML-encoded, and null becomes an empty string.
		/// checked and disabled are added only when their flags are true. limitWidth adds w-48 to
		/// the cell.
		/// </summary>
		public void AddCheckbox(string name, string value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			using (Cell cell = InitialiseCell(new ComponentAttributes(null, null, new string[] { "cell-checkbox" })))
			{
				if (limitWidth)
				{
					cell.Attributes.AddClass("w-48");
				}
				cell.AppendFormat("<input type=\"checkbox\" name=\"{0}\" value=\"{1}\" class=\"{2}\"{3}{4}>",
					WebUtility.HtmlEncode(name ?? ""),
					WebUtility.HtmlEncode(value ?? ""),
					WebUtility.HtmlEncode(classes ?? ""),
					isChecked ? " checked" : "",
					isDisabled ? " disabled" : "");
			}
		}

		/// <summary>
		/// The int and long overloads only convert the value to a string and forward to the string
		/// version.
		/// </summary>
		public void AddCheckbox(string name, int value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			AddCheckbox(name, value.ToString(), classes, isChecked, isDisabled, limitWidth);
		}

		public void AddCheckbox(string name, long value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			AddCheckbox(name, value.ToString(), classes, isChecked, isDisabled, limitWidth);
		}

		/// <summary>
		/// Writes the input straight into the row's buffer after opening the cell. The caller's
		/// attributes object supplies everything except type and value, and the closing &gt; is
		/// added last.
		/// </summary>
		public void AddCheckbox(string value, ComponentAttributes attributes, bool limitWidth = true)
		{
			if (attributes == null)
			{
				throw new ArgumentNullException("Attributes must be defined.");
			}
			using (Cell cell = InitialiseCell())
			{
				if (limitWidth)
				{
					cell.Attributes.AddClass("w-48");
				}
				// w-48 must be added before this call, because once the cell is initialised its
				// tag is written and the raw input follows it.
				cell.Initialise();
				this.internalStringBuilder.AppendFormat("<input type=\"checkbox\" value=\"{0}\" ", WebUtility.HtmlEncode(value));
				attributes.GetAttributes(this.internalStringBuilder);
				this.internalStringBuilder.Append(">");
			}
		}

		/// <summary>
		/// The label is HTML-encoded once and used for both title and aria-label. The checkbox
		/// carries the select-all class and has no name or value.
		/// </summary>
		public void AddSelectAllCheckbox(string lblSelectAllString = "Select All")
		{
			using (Cell cell = InitialiseCell())
			{
				cell.Attributes.AddClass("w-48");
				cell.Initialise();
				string label = WebUtility.HtmlEncode(lblSelectAllString);
				this.internalStringBuilder.Append("<input type=\"checkbox\" class=\"select-all\" title=\"" + label + "\" aria-label=\"" + label + "\" />");
			}
		}

		/// <summary>
		/// Same layout as the string AddCheckbox overload, including the cell-checkbox cell class,
		/// but with type="radio".
		/// </summary>
		public void AddRadio(string name, string value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			using (Cell cell = InitialiseCell(new ComponentAttributes(null, null, new string[] { "cell-checkbox" })))
			{
				if (limitWidth)
				{
					cell.Attributes.AddClass("w-48");
				}
				cell.AppendFormat("<input type=\"radio\" name=\"{0}\" value=\"{1}\" class=\"{2}\"{3}{4}>",
					WebUtility.HtmlEncode(name ?? ""),
					WebUtility.HtmlEncode(value ?? ""),
					WebUtility.HtmlEncode(classes ?? ""),
					isChecked ? " checked" : "",
					isDisabled ? " disabled" : "");
			}
		}

		public void AddRadio(string name, int value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			AddRadio(name, value.ToString(), classes, isChecked, isDisabled, limitWidth);
		}

		public void AddRadio(string name, long value, string classes = null, bool isChecked = false, bool isDisabled = false, bool limitWidth = true)
		{
			AddRadio(name, value.ToString(), classes, isChecked, isDisabled, limitWidth);
		}

		/// <summary>
		/// Radio form of the attributes-based AddCheckbox: it needs non-null attributes, and w-48
		/// is added before the cell is initialised.
		/// </summary>
		public void AddRadio(string value, ComponentAttributes attributes, bool limitWidth = true)
		{
			if (attributes == null)
			{
				throw new ArgumentNullException("Attributes must be defined.");
			}
			using (Cell cell = InitialiseCell())
			{
				if (limitWidth)
				{
					cell.Attributes.AddClass("w-48");
				}
				cell.Initialise();
				this.internalStringBuilder.AppendFormat("<input type=\"radio\" value=\"{0}\" ", WebUtility.HtmlEncode(value));
				attributes.GetAttributes(this.internalStringBuilder);
				this.internalStringBuilder.Append(">");
			}
		}

		/// <summary>
		/// The cell always gets the classes w-48 and section-start; unlike AddCheckbox there is no
		/// limitWidth option.
		/// </summary>
		public void AddCheckboxSectionStart(string name, string value, string classes = null, bool isChecked = false, bool isDisabled = false)
		{
			using (Cell cell = InitialiseCell(new ComponentAttributes(null, null, new string[] { "w-48 section-start" })))
			{
				cell.AppendFormat("<input type=\"checkbox\" name=\"{0}\" value=\"{1}\" class=\"{2}\"{3}{4}>",
					WebUtility.HtmlEncode(name ?? ""),
					WebUtility.HtmlEncode(value ?? ""),
					WebUtility.HtmlEncode(classes ?? ""),
					isChecked ? " checked" : "",
					isDisabled ? " disabled" : "");
			}
		}

		public void AddCheckboxSectionStart(string name, int value, string classes = null, bool isChecked = false, bool isDisabled = false)
		{
			AddCheckboxSectionStart(name, value.ToString(), classes, isChecked, isDisabled);
		}

		public void AddCheckboxSectionStart(string name, long value, string classes = null, bool isChecked = false, bool isDisabled = false)
		{
			AddCheckboxSectionStart(name, value.ToString(), classes, isChecked, isDisabled);
		}

		/// <summary>
		/// The default content is a raw non-breaking space entity. The cell is forced to th,
		/// whatever HeaderRow is.
		/// </summary>
		public void AddIconCellHeader(string content = "&nbsp;")
		{
			using (Cell cell = InitialiseCell(new ComponentAttributes(null, null, new string[] { "cell-icon" })))
			{
				cell.IsHeaderCell = true;
				cell.Append(content);
			}
		}

		/// <summary>
		/// The titled class is added, and the cell is initialised, before any content is appended.
		/// </summary>
		public void AddIconCell(Icons.LineAwesomeIcon icon, Bootstrap.BootstrapColour style, string title = null, bool addTitleForScreenreaders = true)
		{
			using(Cell cell = InitialiseCell(new ComponentAttributes(null, null, new string[] { "cell-icon" })))
			{
				if (!string.IsNullOrWhiteSpace(title))
				{
					cell.Attributes.AddClass("titled");
				}
				cell.Initialise();
				// LineAwesomeIcon.None renders a non-breaking space so the cell is not empty. The
				// sr-only span is added only when a title is present and addTitleForScreenreaders
				// is true.
				if (icon == Icons.LineAwesomeIcon.None)
				{
					cell.Append("&nbsp;");
				}
				else
				{
					cell.Append(Icons.LineAwesome.ToItalic(icon, style, title));
				}
				if (!string.IsNullOrWhiteSpace(title) && addTitleForScreenreaders)
				{
					cell.AppendFormat("<span class=\"sr-only\">{0}</span>", WebUtility.HtmlEncode(title));
				}
            }
		}
	}
}
