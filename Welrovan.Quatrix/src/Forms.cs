/*
 * Builds WinForms dialogs from an XML layout string. Layout.Client.Form.Parse reads the root's
 * text, width and height and keeps its child elements. The abstract Forms.Form then turns each
 * element into a control inside its base constructor. Derived forms supply ClientView and fetch
 * controls by name with GetControl. TextBox keeps its placeholder in Text itself, so IsEmpty is
 * how callers tell real input from the hint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Welrovan.Quatrix.Forms.Layout.Client
{
    /// <summary>
    /// A parsed layout: &lt;form text width height&gt; holding one element per control, named by
    /// its type (Button, TextBox, Label, CheckBox, ImageBox) with name, x, y, w, h and optional
    /// text, visible, color, placeholder and password.
    /// </summary>
    public class Form
    {
        public string Text { get; private set; }
        public Size Size { get; private set; }
        public IList<XElement> Controls { get; private set; }

        public static Form Parse(string design)
        {
            var root = XElement.Parse(design);
            return new Form
            {
                Text = (string)root.Attribute("text") ?? string.Empty,
                Size = new Size((int)root.Attribute("width"), (int)root.Attribute("height")),
                Controls = root.Elements().ToList()
            };
        }
    }
}

namespace Welrovan.Quatrix.Forms
{
    /// <summary>
    /// A form whose controls come from its ClientView layout. They are made in this constructor,
    /// so they exist before the derived constructor body runs.
    /// </summary>
    public abstract class Form : System.Windows.Forms.Form
    {
        /// <summary>
        /// Read during the base constructor, so it must not depend on anything the derived
        /// constructor body assigns; a static view made once with CreateView works.
        /// </summary>
        protected abstract Welrovan.Quatrix.Forms.Layout.Client.Form ClientView { get; }

        protected Form()
        {
            InitializeComponents();
        }

        protected static Welrovan.Quatrix.Forms.Layout.Client.Form CreateView(string design)
        {
            return Welrovan.Quatrix.Forms.Layout.Client.Form.Parse(design);
        }

        protected virtual void InitializeComponents()
        {
            var view = ClientView;
            SuspendLayout();
            Text = view.Text;
            Size = view.Size;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            foreach (var item in view.Controls)
                Controls.Add(CreateControl(item));
            ResumeLayout(false);
        }

        static Control CreateControl(XElement item)
        {
            Control control;
            switch (item.Name.LocalName)
            {
                case "Button": control = new Button(); break;
                // A missing password attribute means false. Setting Placeholder here writes the
                // hint into Text, since the new box is not focused.
                case "TextBox": control = new TextBox { Password = (bool?)item.Attribute("password") ?? false, Placeholder = (string)item.Attribute("placeholder") }; break;
                case "Label": control = new Label(); break;
                case "CheckBox": control = new CheckBox(); break;
                case "ImageBox": control = new ImageBox(); break;
                // An unknown element name fails the whole form.
                default: throw new FormatException("Unknown control " + item.Name);
            }
            control.Name = (string)item.Attribute("name");
            // x, y, w and h are required; a missing one throws.
            control.Bounds = new Rectangle((int)item.Attribute("x"), (int)item.Attribute("y"), (int)item.Attribute("w"), (int)item.Attribute("h"));
            control.Visible = (bool?)item.Attribute("visible") ?? true;
            // A text attribute replaces any placeholder already written into a TextBox's Text.
            if (item.Attribute("text") != null)
                control.Text = (string)item.Attribute("text");
            if (item.Attribute("color") != null)
                control.ForeColor = ColorTranslator.FromHtml((string)item.Attribute("color"));
            return control;
        }

        protected T GetControl<T>(string name) where T : Control
        {
            // Searches only direct children by name. An absent name gives null, and a control of
            // another type throws InvalidCastException.
            return (T)Controls[name];
        }
    }

    public class Button : System.Windows.Forms.Button
    {
    }

    public class Label : System.Windows.Forms.Label
    {
    }

    public class CheckBox : System.Windows.Forms.CheckBox
    {
    }

    public class ImageBox : PictureBox
    {
        public ImageBox()
        {
            BackgroundImageLayout = ImageLayout.Zoom;
            SizeMode = PictureBoxSizeMode.Zoom;
        }
    }

    /// <summary>
    /// Shows Placeholder in grey while empty; a password box masks what is typed.
    /// </summary>
    public class TextBox : System.Windows.Forms.TextBox
    {
        string placeholder;

        public bool Password { get; set; }

        public string Placeholder
        {
            get { return placeholder; }
            set
            {
                placeholder = value;
                // The hint is shown only in an empty, unfocused box. OnTextChanged is called even
                // when Text did not change, so colour and mask are reapplied.
                if (!Focused && string.IsNullOrEmpty(Text))
                    Text = value;
                OnTextChanged(EventArgs.Empty);
            }
        }

        public bool IsEmpty
        {
            // Whitespace counts as empty, and so does text equal to the hint; typing exactly the
            // placeholder reads as empty.
            get { return string.IsNullOrWhiteSpace(Text) || Text == Placeholder; }
        }

        protected override void OnEnter(EventArgs e)
        {
            if (!string.IsNullOrEmpty(Placeholder) && Text == Placeholder)
                Text = string.Empty;
            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Leaving an empty box puts the hint back.
            if (string.IsNullOrEmpty(Text) && Placeholder != null)
                Text = Placeholder;
            base.OnLeave(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            bool hint = !string.IsNullOrEmpty(Placeholder) && Text == Placeholder;
            ForeColor = hint ? SystemColors.GrayText : SystemColors.WindowText;
            // Masking is off while the hint shows so the hint stays readable; '\0' means no mask
            // character.
            PasswordChar = Password && !hint ? '*' : '\0';
            base.OnTextChanged(e);
        }
    }
}
