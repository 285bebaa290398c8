/*
 * A tool strip item that paints one of three things. When animating, it draws a multi-frame image
 * driven by ImageAnimator. With Animate on but no running animation, it draws a single frame cut
 * out of a strip image, chosen by currentFrameIndex. With Animate off, it draws the ordinary Image
 * centred. Setting AnimateImage or Animate always stops any running animation, stores the value,
 * repaints and restarts when possible. Outside an animation, callers step frames with MoveNext and
 * Reset. Frame-change callbacks are marshalled onto the parent's thread before the item repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Imaging;

namespace Console.Controls.ToolstripItems
{
	public class AnimatedToolStripItem : ToolStripItem
	{
		private FrameOrientation frameOrientaion;
		/// <summary>
		/// Pixel size of one frame inside the strip image, used to locate and scale the frame being
		/// drawn.
		/// </summary>
		private Size frameDimensions = new Size(16, 16);
		/// <summary>
		/// Caps the scale factor applied to a frame when MaintainAspectRatio is on. The default of
		/// 1 keeps a frame from being drawn larger than its pixel size.
		/// </summary>
		private float maxAspectRatio = MaxAspectRatioDefault;
		private int frameCount = FrameCountDefault;
		/// <summary>
		/// Zero-based frame drawn when no animation is running; MoveNext wraps it back to 0.
		/// </summary>
		private int currentFrameIndex;
		private Image _animateImage;
		private bool _animate;
		private bool maintainAspectRatio = true;
		/// <summary>
		/// True only between a successful StartAnimation and the next StopAnimation. Both painting
		/// and the Reset/MoveNext repaint choices depend on it.
		/// </summary>
		private bool _currentlyAnimating;
		/// <summary>
		/// Matches ImageAnimator.Animate's signature so it can be called through the delegate's
		/// BeginInvoke.
		/// </summary>
		internal delegate void RunAnimate(System.Drawing.Image animImage, EventHandler frameChange);
		private const float MaxAspectRatioDefault = 1f;
		private const int FrameCountDefault = 1;

		public AnimatedToolStripItem()
		{
		}

		[Category("Appearance")]
		public Image AnimateImage 
		{
			get 
			{
				return _animateImage;
			}
			set
			{
				// Stopping first unregisters the frame handler against the old image before it is
				// replaced.
				StopAnimation();
				_animateImage = value;
				Invalidate();
				StartAnimation();
			}
		}

		[
			Category("Appearance"),
			DefaultValue(false)
		]
		public bool Animate
		{
			get
			{
				return _animate;
			}
			set
			{
				StopAnimation();
				_animate = value;
				Invalidate();
				StartAnimation();
			}
		}
		[
			Category("Appearance"),
			DefaultValue(FrameOrientation.Horizontal)
		]
		public FrameOrientation FrameOrientation
		{
			get { return frameOrientaion; }
			set
			{
				frameOrientaion = value;
				Invalidate();
			}
		}
			
		[Category("Appearance")]
		public Size FrameDimensions
		{
			get { return frameDimensions; }
			set
			{
				frameDimensions = value;
				Invalidate();
			}
		}

		[
			Category("Appearance"),
			DefaultValue(MaxAspectRatioDefault)
		]
		public float MaxAspectRatio
		{
			get { return maxAspectRatio; }
			set
			{
				maxAspectRatio = value;
				Invalidate();
			}
		}

		[
			Category("Appearance"),
			DefaultValue(FrameCountDefault)
		]
		public int FrameCount
		{
			get { return frameCount; }
			set
			{
				// Values below 1 are rejected because MoveNext wraps at frameCount-1.
				if( value < 1 )
					throw new ArgumentOutOfRangeException("FrameCount", "FrameCount must be 1 or greater.");
					
				frameCount = value;
			}
		}

		[
			Category("Appearance"),
			DefaultValue(true)
		]
		public bool MaintainAspectRatio
		{
			get { return maintainAspectRatio; }
			set
			{
				maintainAspectRatio = value;
				Invalidate();
			}
		}
			
		public void Reset()
		{
			currentFrameIndex = 0;

			// During an animation, repaints already come from OnFrameChanged.
			if( !_currentlyAnimating )
				Invalidate();
		}
		public void MoveNext()
		{
			// With frameCount 3, successive calls give 1, 2, 0, 1, and so on.
			currentFrameIndex = (currentFrameIndex == frameCount-1) ? 0 : ++currentFrameIndex;

			if( !_currentlyAnimating )
				Invalidate();
		}

		//Can stop animation that is in progress
		private void StopAnimation()
		{
			if( _currentlyAnimating )
			{
				ImageAnimator.StopAnimate(_animateImage,
					new EventHandler(OnFrameChanged));

				//Done animation
				_currentlyAnimating = false;
			}
		}

		//Start animation if we have an image, animate is true and we can animate the image
		private void StartAnimation()
		{
			// A non-null image with Animate off, or one ImageAnimator cannot animate, leaves
			// _currentlyAnimating false, so OnPaint uses the single-frame path.
			if( _animateImage != null && _animate && ImageAnimator.CanAnimate( _animateImage ) )
			{
				_currentlyAnimating = true;
				// Animate is started through BeginInvoke, so the registration runs asynchronously
				// rather than on the caller's thread.
				RunAnimate runAnimate = new RunAnimate(ImageAnimator.Animate);
				runAnimate.BeginInvoke(_animateImage,
					new EventHandler(OnFrameChanged),null, null); 
			}
		}

		private void OnFrameChanged(Object o, EventArgs e)
		{
			// ImageAnimator raises frame changes off the UI thread, so the handler re-posts itself
			// to the parent's thread and repaints there.
			if( Parent.InvokeRequired )
			{
				Parent.BeginInvoke(new EventHandler(OnFrameChanged),
					new object[] {o, e});
				return;
			}

			Invalidate();
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);

			if (_animateImage != null && _animate) 
			{
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				RectangleF frameRect = new RectangleF(0, 0, this.Bounds.Width, this.Bounds.Height);

				//We are currently animating do it!
				if( _currentlyAnimating )
				{
					// UpdateFrames moves the image to its current frame before drawing; the drawn
					// rectangle is 2 pixels smaller in each direction than the bounds.
					ImageAnimator.UpdateFrames();
					frameRect.Height = frameRect.Height-2;
					frameRect.Width = frameRect.Width-2;
					e.Graphics.DrawImage(_animateImage, frameRect);
				}
				else	//Just draw the right frame of the image
				{
					int xPos; 
					int yPos;
					// For example, horizontal frames 16 wide at index 2 give xPos 32. If the image
					// is only 40 wide, 32+16 exceeds 40 and nothing is drawn.
					if( frameOrientaion == FrameOrientation.Horizontal ) 
					{
						xPos = frameDimensions.Width * currentFrameIndex;
						yPos = 0;
						if( xPos + frameDimensions.Width > _animateImage.Width )
							return;
					}
					else 
					{
						xPos = 0;
						yPos = frameDimensions.Height * currentFrameIndex;
						if( yPos + frameDimensions.Height > _animateImage.Height )
							return;
					}
					
					// Determine if we are trying to maintain aspect ratio and adjust size
					// accordingly.
					if (maintainAspectRatio) 
					{
						// For example, bounds 40x20 and a 16x16 frame give min(2.5, 1.25) = 1.25.
						// The default cap lowers that to 1, so a 16x16 frame is drawn at (12, 2).
						float aspectRatio = (float)Math.Min
							( ((float)this.Bounds.Width / (float)frameDimensions.Width), 
							((float)this.Bounds.Height / (float)frameDimensions.Height));
						
						if( aspectRatio > maxAspectRatio )
							aspectRatio = maxAspectRatio;

						float newW = frameDimensions.Width * aspectRatio;
						float newH = frameDimensions.Height * aspectRatio;
						float newX = (float)(Bounds.Width/2 - newW/2);
						float newY = (float)(Bounds.Height/2- newH/2 );
						frameRect = new RectangleF(newX, newY, newW, newH);
					}
					// The source rectangle selects the frame in pixels. Without aspect-ratio
					// handling, the frame is stretched over the full bounds.
					e.Graphics.DrawImage(_animateImage, frameRect, new RectangleF(xPos, yPos, 
						frameDimensions.Width, frameDimensions.Height), GraphicsUnit.Pixel);
				}
			}
			//We don't want to animate, just draw the static image (centered) in the middle of the bounds
			else if( Image != null )
			{
				// Integer division centres the image; an image larger than the bounds gets a
				// negative offset.
				float imgXPos = this.Bounds.Width/2 - (Image.Width/2);
				float imgYPos = this.Bounds.Height/2 - (Image.Height/2);
				e.Graphics.DrawImage(Image, new Point((int)imgXPos, (int)imgYPos));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				// Stopping unregisters OnFrameChanged, so ImageAnimator no longer calls back into
				// a disposed item.
				this.StopAnimation();
			}
			base.Dispose (disposing);
		}

	}
}
