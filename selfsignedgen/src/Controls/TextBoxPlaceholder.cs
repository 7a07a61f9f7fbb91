/*
 * Shows a grey hint over a TextBox while its text is empty, using a separate Label laid over the
 * box instead of drawing on it. The label is created on first use, either by InitialisePlaceholder
 * or by setting PlaceholderText, and is added to the parent's controls so it can sit above the
 * box. Handlers hooked at creation keep the label's visibility matched to the text and its bounds
 * matched to the box's size, position and parent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace selfsignedgen.Controls
{
	class TextBoxPlaceholder : TextBox
	{
		private string _placeholderText;
		private Label _placeholderLabel;

		public string PlaceholderText
		{
			get
			{
				return _placeholderText;
			}
			set
			{
				_placeholderText = value;
				// Setting the text creates the label if it does not exist yet, so no separate
				// initialise call is needed.
				updatePlaceholderText();
			}
		}

		public void InitialisePlaceholder()
		{
			// Later calls return at once because of this check, so the event handlers below are
			// hooked only once.
			if (_placeholderLabel == null)
			{
				this._placeholderLabel = new Label()
				{
					Text = _placeholderText,
					Font = this.Font,
					ForeColor = SystemColors.GrayText,
					BackColor = Color.Transparent,
					Cursor = Cursors.IBeam,
					Margin = Padding.Empty,
					FlatStyle = FlatStyle.System,
					AutoSize = false,
					Size = new Size(this.Size.Width - 5, this.Size.Height - 2),
					Location = new Point(this.Location.X + 4, this.Location.Y + 1),
					Visible = String.IsNullOrEmpty(this.Text)
				};

				// Clicks land on the overlay, not on the box, so focus is handed to the box.
				_placeholderLabel.Click += (object sender, EventArgs args) =>
				{
					this.Focus();
				};

				if (this.Parent != null)
				{
					this.Parent.Controls.Add(_placeholderLabel);
				}
				else
				{
					this.Controls.Add(_placeholderLabel);
				}

				_placeholderLabel.BringToFront();

				this.TextChanged += (object sender, EventArgs e) =>
				{
					_placeholderLabel.Visible = String.IsNullOrEmpty(this.Text);
				};

				this.SizeChanged += (object sender, EventArgs e) =>
				{
					updatePlaceholderSize();
				};

				this.LocationChanged += (object sender, EventArgs e) =>
				{
					updatePlaceholderSize();
				};

				this.ParentChanged += (object sender, EventArgs e) =>
				{
					if (this.Parent != null)
					{
						this.Parent.Controls.Add(_placeholderLabel);
						_placeholderLabel.BringToFront();
						updatePlaceholderSize();
					}
				};

				// The label is already assigned at this point, so the InitialisePlaceholder call
				// inside updatePlaceholderSize returns at once and does not recurse.
				updatePlaceholderSize();
			}
		}

		private void updatePlaceholderSize()
		{
			InitialisePlaceholder();
			// The label is placed 4 px right of and below the box's corner; for example, a box at
			// (10, 20) puts the label at (14, 24).
			_placeholderLabel.Location = new Point(this.Location.X + 4, this.Location.Y + 4);
			_placeholderLabel.Size = new Size(this.Size.Width - 5, this.Size.Height - 5);
		}

		private void updatePlaceholderText()
		{
			InitialisePlaceholder();
			_placeholderLabel.Text = _placeholderText;
		}
	}
}
