/*
 * Renders one table cell: th when IsHeaderCell is set, td otherwise. Row sets that flag right
 * after creating each cell and before appending its content.
 */
using System.Security.Cryptography;
using System.Text;

namespace zentenix.http.Components.Table
{
	/// <summary>
	/// Represents a table cell.
	/// </summary>
	public class Cell : HTMLComponent
	{
		public bool IsHeaderCell = false;
		public override string ComponentTag 
		{ 
			get
			{
				return this.IsHeaderCell ? "th" : "td";
			}
		}

		protected override bool DeferredInit => true;

		public override bool HasClosingTag => true;

		public Cell(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
		}
	}
}
