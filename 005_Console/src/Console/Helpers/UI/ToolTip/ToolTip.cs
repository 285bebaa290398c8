/*
 * Draws a custom tooltip made of three stacked sections (header, body, footer), each with an
 * optional image and optional text. Init must run first so the tooltip is owner-drawn and the
 * Popup and Draw handlers are attached. Show stores the content and opens the base tooltip. The
 * Popup handler then measures each section with CalcSize, stacks them vertically and sets the
 * tooltip size. The Draw handler paints into those saved rectangles: a vertical gradient, the
 * border, then each section, with a divider under the header and the body.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace Console.Helpers.UI.ToolTip
{
  [ToolboxItem(false)]
  internal class ToolTipHelperWindow : System.Windows.Forms.ToolTip
  {
    /// <summary>
    /// Pixel spacings: DIVISION_PADDING is the extra height under a section that holds its divider,
    /// TEXT_OFFSET is the gap beside an image or text, and BORDER_PADDING is the margin around the
    /// whole tooltip.
    /// </summary>
    const int DIVISION_PADDING = 16;
    const int TEXT_OFFSET = 8;
    const int TEXT_PADDING = 8;
    const int BORDER_PADDING = 4;

    /// <summary>
    /// Colours and fonts are static, so every instance shares them.
    /// </summary>
    static Color _backgroundStart = Color.FromArgb( 255, 255, 255, 255 );
    static Color _backgroundEnd   = Color.FromArgb( 255, 225, 225, 238 );
    static Font _fontHeader       = new Font( SystemFonts.MenuFont, FontStyle.Bold );
    static Font _fontBody         = new Font( SystemFonts.MenuFont, FontStyle.Regular );
    static Font _fontFooter       = new Font( SystemFonts.MenuFont, FontStyle.Regular );

    private ToolTipInfo _info;
    /// <summary>
    /// Layout rectangles are computed in OnPopup and read in OnDraw, so a popup must happen before
    /// a draw.
    /// </summary>
    private Rectangle _rectTotal;
    private Rectangle _rectHeader;
    private Rectangle _rectBody;
    private Rectangle _rectFooter;

    internal void Init()
    {
      OwnerDraw = true;
      Popup += new PopupEventHandler( OnPopup );
      Draw  += new DrawToolTipEventHandler( OnDraw );
    }
    internal void Show(
      ToolTipInfo info,
      IWin32Window win, Point point)
    {
      // A null info shows nothing; the stored value is still replaced.
      _info = info;
      if (_info != null)
      {
        // no text, because it gets overdone by OwnDraw
        base.Show( "??", win, point );
      }
    }

    private void OnDraw(object sender, DrawToolTipEventArgs e)
    {
      if (_info != null)
      {
        using (LinearGradientBrush gr = new LinearGradientBrush( _rectTotal, _backgroundStart, _backgroundEnd, LinearGradientMode.Vertical ))
        {
          e.Graphics.FillRectangle( gr, _rectTotal );
        }

        e.DrawBorder();

        using (StringFormat sf = new StringFormat())
        {
          sf.Alignment = StringAlignment.Near;
          sf.LineAlignment = StringAlignment.Near;

          DrawItem( e.Graphics, _rectHeader, _info.HeaderImage, _info.HeaderText, _fontHeader, sf, true );
          DrawItem( e.Graphics, _rectBody, _info.BodyImage, _info.BodyText, _fontBody, sf, true );

          sf.LineAlignment = StringAlignment.Center;
          DrawItem( e.Graphics, _rectFooter, _info.FooterImage, _info.FooterText, _fontFooter, sf, false );
        }
      }
      else
      {
        // Without content, the default border and background are painted instead.
        e.DrawBorder();
        e.DrawBackground();
      }
    }
    private void DrawLine( Graphics graphics, RectangleF rect )
    {
      graphics.DrawLine( Pens.White, rect.X, rect.Y, rect.Right, rect.Y );
      graphics.DrawLine( Pens.Black, rect.X, rect.Y+1, rect.Right, rect.Y+1 );
    }
    /// <summary>
    /// Draws the image at the section's top-left corner and the text to its right. When drawLine is
    /// set, the text area loses DIVISION_PADDING in height and a divider is drawn 8 pixels above
    /// the section's bottom, inside that padding.
    /// </summary>
    private void DrawItem(
      Graphics graphics,
      Rectangle rect,
      Image image,
      string text,
      Font font,
      StringFormat format,
      bool drawLine )
    {
      RectangleF rectText = (RectangleF)rect;
      if (drawLine)
      {
        // Keeps the text clear of the divider strip added in OnPopup.
        rectText.Height -= DIVISION_PADDING;
      }
      if (image != null)
      {
        graphics.DrawImage( image, rect.Location );
        // Shifts the text past the image plus TEXT_OFFSET, matching the width that CalcSize
        // reserved.
        rectText.X += image.Width + TEXT_OFFSET;
        rectText.Width -= image.Width + TEXT_OFFSET;
      }
      graphics.DrawString( text, font, Brushes.Black, rectText, format );
      if (drawLine)
      {
        rectText.Y = rect.Bottom - TEXT_PADDING;
        DrawLine( graphics, rectText );
      }
    }

    /// <summary>
    /// Every CalcSize result starts at (4,4). The body and footer are then moved below the previous
    /// section, so the three stack top to bottom.
    /// </summary>
    private void OnPopup(object sender, PopupEventArgs e)
    {
      _rectHeader         = CalcSize( _info.HeaderImage, _info.HeaderText, _fontHeader );
      _rectHeader.Height += DIVISION_PADDING;

      _rectBody           = CalcSize( _info.BodyImage, _info.BodyText, _fontBody );
      _rectBody.Y         = _rectHeader.Bottom;
      _rectBody.Height   += DIVISION_PADDING;

      _rectFooter         = CalcSize( _info.FooterImage, _info.FooterText, _fontFooter );
      _rectFooter.Y       = _rectBody.Bottom;

      _rectTotal          = Rectangle.Union( Rectangle.Union( _rectHeader, _rectBody ), _rectFooter );

      // Every section is widened to the widest one, so the dividers span the full tooltip.
      _rectHeader.Width = _rectBody.Width = _rectFooter.Width = _rectTotal.Width;

      // Inflating by BORDER_PADDING moves the union from (4,4) back to the origin. It adds 8 to
      // the width and 4 below the footer, giving the final window size.
      _rectTotal.Inflate( BORDER_PADDING, BORDER_PADDING );
      e.ToolTipSize = _rectTotal.Size;
    }
    /// <summary>
    /// Width counts the image, then a TEXT_OFFSET gap if an image exists, then the text plus a
    /// trailing TEXT_OFFSET. Height is the taller of the image and the text. For example, a 16x16
    /// image with text measuring 50x13 gives 16+8+50+8 = 82 wide and 16 high. Text alone gives
    /// 58x13, and empty content gives 0x0.
    /// </summary>
    private Rectangle CalcSize( Image image, string text, Font font )
    {
      Rectangle rect = new Rectangle( BORDER_PADDING, BORDER_PADDING, 0, 0 );
      Size sz;
      if (image != null)
      {
        Size szImage = image.Size;
        rect.Width = szImage.Width;
        rect.Height = image.Size.Height;
      }
      if (!String.IsNullOrEmpty( text ))
      {
        sz = TextRenderer.MeasureText( text, font );
        if (rect.Width > 0)
        {
          rect.Width += TEXT_OFFSET;
        }
        rect.Width += sz.Width + TEXT_OFFSET;
        if (rect.Height < sz.Height)
        {
          rect.Height = sz.Height;
        }
      }
      return rect;
    }
  }

  public class ToolTipInfo
  {
    private string _headerText;
    private string _bodyText;
    private string _footerText;
    private Image _headerImage;
    private Image _bodyImage;
    private Image _footerImage;
    public ToolTipInfo( string headerText, Image headerImage, string bodyText, Image bodyImage, string footerText, Image footerImage )
    {
      _headerText  = headerText;
      _bodyText    = bodyText;
      _footerText  = footerText;

      _headerImage = headerImage;
      _bodyImage   = bodyImage;
      _footerImage = footerImage;
    }
    private ToolTipInfo()
    {
    }
    public string HeaderText
    {
      get { return _headerText; }
      set { _headerText = value; }
    }
    public string BodyText
    {
      get { return _bodyText; }
      set { _bodyText = value; }
    }
    public string FooterText
    {
      get { return _footerText; }
      set { _footerText = value; }
    }
    public Image HeaderImage
    {
      get { return _headerImage; }
      set { _headerImage = value; }
    }
    public Image BodyImage
    {
      get { return _bodyImage; }
      set { _bodyImage = value; }
    }
    public Image FooterImage
    {
      get { return _footerImage; }
      set { _footerImage = value; }
    }
  }
}
