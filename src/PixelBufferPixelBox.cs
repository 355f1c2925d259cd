using System;
using System.Drawing;
using System.Collections.Generic;

using System.Windows.Forms;

using EldaLio.VNCViewerSDK;

namespace EldaLio.VNCViewerControl
{
  /// <summary>
  /// A picture box that can display pixel buffer images and handles
  /// keyboard and mouse events.
  /// </summary>
  internal class PixelBufferPixelBox : PictureBox
  {
    /// <summary>
    /// Provides methods to manage the state of the keyboard.
    /// </summary>
    private class KeyboardState
    {
      /// <summary>
      /// The mapping is static and rebuilt by every KeyboardState constructed under Mono, so all
      /// instances share the latest table; it stays null when not running under Mono.
      /// </summary>
      private static IDictionary<Keys, Keys> monoWorkarounds;
      private IVNCViewer viewer;

      /// <summary>
      /// Creates a KeyboardState using a specified sink of events.
      /// </summary>
      /// <param name="viewer">
      /// The viewer to send key events to when keys presses and releases
      /// are made.
      /// </param>
      public KeyboardState(IVNCViewer viewer)
      {
        this.viewer = viewer;

        if (VNCViewerControl.runningUnderMono)
        {
          // Mono's KeyUp event erronously uses the unshifted numeric pad keycodes
          // (for keyups only), so add a mapping that may be used to translate
          // between them
          monoWorkarounds = new SortedList<Keys, Keys>();
          monoWorkarounds[Keys.Insert]   = Keys.NumPad0;
          monoWorkarounds[Keys.End]      = Keys.NumPad1;
          monoWorkarounds[Keys.Down]     = Keys.NumPad2;
          monoWorkarounds[Keys.Next]     = Keys.NumPad3;
          monoWorkarounds[Keys.Left]     = Keys.NumPad4;
          // Keys.None stands in for the numeric pad 5 release, which under Mono carries no
          // navigation key of its own.
          monoWorkarounds[Keys.None]     = Keys.NumPad5;
          monoWorkarounds[Keys.Right]    = Keys.NumPad6;
          monoWorkarounds[Keys.Home]     = Keys.NumPad7;
          monoWorkarounds[Keys.Up]       = Keys.NumPad8;
          monoWorkarounds[Keys.Prior]    = Keys.NumPad9;
          monoWorkarounds[Keys.Delete]   = Keys.Decimal;
        }
      }

      // Map from keys currently pressed to corresponding keysyms
      private IDictionary<Keys, uint> pressedKeys = new Dictionary<Keys, uint>();

      /// <summary>
      /// Sends a key down event for the keysym the key represents, and notes
      /// the key as pressed.
      /// </summary>
      /// <param name="key">
      /// The identity of the key pressed.
      /// </param>
      /// <param name="keySymbol">
      /// The RFB key symbol code.
      /// </param>
      public void Press(Keys key, uint keySymbol)
      {
        // A repeated press of the same key overwrites the stored keysym, so the later release
        // sends the up event for the most recent keysym only.
        pressedKeys[key] = keySymbol;

        viewer.SendKeyEvent(VNCKeyEventType.DOWN, keySymbol);
      }

      /// <summary>
      /// Sends a key up event for the keysym the key represents, and
      /// removes it as a pressed key.
      /// </summary>
      /// <param name="key">
      /// The identity of the key released.
      /// </param>
      public void Release(Keys key)
      {
        if (!IsPressed(key))
        {
          // Work around missing key events in GTK, where at least the
          // Delete key does not generate (correctly) an event when
          // pressed while Num Lock is on; however, Mono's special key
          // handling ignores the key state, so we convert the unmatched
          // releases to something Mono can match
          if (VNCViewerControl.runningUnderMono)
          {
            // The key is replaced by its numeric pad equivalent; if that key is not pressed
            // either, the release is dropped by the check below.
            if (!monoWorkarounds.TryGetValue(key, out key))
            {
              return;
            }
          }
          else
          {
            // A release for a key never seen pressed sends nothing, so the remote side never gets
            // an up event without a matching down.
            return;
          }
        }

        // Checked again because the Mono mapping may have substituted a different key that is also
        // not pressed.
        if (IsPressed(key))
        {
          viewer.SendKeyEvent(VNCKeyEventType.UP, pressedKeys[key]);
          pressedKeys.Remove(key);
        }
      }

      /// <summary>
      /// Releases all presssed keys.
      /// </summary>
      public void ReleaseAll()
      {
        // Up events go out in dictionary order, and the map is cleared only after every one has
        // been sent.
        foreach (Keys keyInList in pressedKeys.Keys)
        {
          viewer.SendKeyEvent(VNCKeyEventType.UP, pressedKeys[keyInList]);
        }
        pressedKeys.Clear();
      }

      /// <summary>
      /// Determines whether a key is currently pressed.
      /// </summary>
      /// <param name="key">
      /// The identity of the key in question.
      /// </param>
      /// <returns>
      /// True, iff the key is currently known to be pressed.
      /// </returns>
      public bool IsPressed(Keys key)
      {
        return pressedKeys.ContainsKey(key);
      }

      /// <summary>
      /// Gets the keysym the key is interpreted as if it is pressed.
      /// </summary>
      public uint this[Keys key]
      {
        get { return pressedKeys[key]; }
      }
    }

    private KeyboardState keyboard;
    private KeyEventArgs previousKeyEvent;

    private Point lastMouseLocation;

    // This is used for storing the original clipping region for the cursor
    private System.Drawing.Rectangle originalClip;

    // This clipping region contains the coordinates for the control
    // image only!
    private System.Drawing.Rectangle newClip;

    // True iff the standard shadow cursor is visible
    private bool cursorShown;

    // True iff a mouse move should be ignored since it is caused by
    // a remote cursor change
    private bool cursorMoveInProgress;

    PixelBuffer pixelBuffer;

    /// <summary>
    /// These are static, so every instance shares one rotation; constructing a new box resets it to
    /// zero degrees for all.
    /// </summary>
    public static VNCRotation currentRotation;
    public static VNCRotation currentUnrotation;

    public static System.Drawing.Rectangle serverDesktopBounds;

    private IVNCViewer viewer;

    /// <summary>
    /// Creates a new picture box for displaying a specified pixel
    /// buffer in a specified viewer.
    /// </summary>
    /// <param name="viewer">
    /// The viewer whose display is held in <c>pixelBuffer</c>.
    /// </param>
    /// <param name="pixelBuffer">
    /// The pixel buffer whose image is to be displayed.
    /// </param>
    public PixelBufferPixelBox(IVNCViewer viewer, PixelBuffer pixelBuffer)
    {
      this.viewer = viewer;
      keyboard = new KeyboardState(viewer);
      Image = pixelBuffer.Image;
      this.pixelBuffer = pixelBuffer;
      cursorShown = true;
      cursorMoveInProgress = false;
      currentRotation = VNCRotation.DEGREES_0;
      currentUnrotation = VNCRotation.DEGREES_0;

      // An impossible location guarantees the first move differs from the last one and is
      // forwarded.
      lastMouseLocation = new Point(int.MinValue, int.MaxValue);  // Make sure a move event is generated
    }

    /// <summary>
    /// Releases the resources used by the picture.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.Dispose(bool)"/>
    /// </overrides>
    protected override void Dispose(bool disposing)
    {
      // Cursor.Hide and Cursor.Show are counted, so the cursor is shown only if this control hid
      // it, keeping the count balanced.
      if (!cursorShown)
      {
        Cursor.Show();
        cursorShown = true;
      }

      // The clip is restored even when relative mode is off, in which case originalClip may still
      // hold the empty default.
      Cursor.Clip = originalClip;
      newClip = new Rectangle();
      this.Capture = false;

      keyboard.ReleaseAll();

      base.Dispose(disposing);
    }

    /// <summary>
    /// Handles the event that is triggered when the mouse enters the region
    /// of the screen where this picture lies.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnMouseEnter"/>
    /// </overrides>
    protected override void OnMouseEnter(EventArgs e)
    {
      base.OnMouseEnter(e);

      // Set new cursor clip
      if (VNCViewerControl.relativePointerMode)
      {
          // The clip is saved before replacing it, so leaving or disposing can put back the user's
          // previous clip.
          originalClip = Cursor.Clip; 

          if (newClip.IsEmpty)
          {
              newClip = new Rectangle(
                  this.PointToScreen(new Point(0, 0)),
                  this.Size);
          }

          Cursor.Clip = newClip;
          // In relative mode the pointer starts at the control's top-left corner, and mouse
          // capture keeps moves arriving while it is clipped.
          Cursor.Position = this.PointToScreen(new Point(0, 0));
          this.Capture = true;
      }

      if (cursorShown)
      {
        Cursor.Hide();
        cursorShown = false;
      }

      // Focus the control when the mouse is moved over it
      Focus();

    }

    /// <summary>
    /// Handles the event that is triggered when the mouse leaves the region
    /// of the screen where this picture lies.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnMouseLeave"/>
    /// </overrides>
    protected override void OnMouseLeave(EventArgs e)
    {
      if (VNCViewerControl.relativePointerMode)
      {
          // We have to clear the cursor clip
          Cursor.Clip = originalClip;
          newClip = new Rectangle();
          this.Capture = false;
      }

      // Show arrow as cursor now when it has left the control
      if (!cursorShown)
      {
        Cursor.Show();
        cursorShown = true;
      }

      base.OnMouseLeave(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      if (!cursorMoveInProgress)
      {
        base.OnMouseMove(e);

        // In relative mode every move is sent because the cursor is recentred each time and the
        // location may repeat, except a move to the centre itself: it carries no offset, and Mono
        // reports each recentring more than once. Otherwise duplicate locations are skipped.
        if (VNCViewerControl.relativePointerMode ? e.Location != new Point(Width / 2, Height / 2)
                                                 : lastMouseLocation != e.Location)
        {
          Point newLocation = GetCursorLocation(e.Location);

          // Moves send a down-style mask so that buttons still held during a drag stay pressed on
          // the remote side.
          viewer.SendPointerEvent(MakeButtonMask(e.Button, true), newLocation);
        }
      }
      else
      {
        // The event consumed here is the one caused by the program's own Cursor.Position change,
        // so it is dropped rather than forwarded.
        cursorMoveInProgress = false;
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (!cursorMoveInProgress)
      {
        base.OnMouseDown(e);

        Point newLocation = GetCursorLocation(e.Location);

        viewer.SendPointerEvent(MakeButtonMask(e.Button, true), newLocation);
      }
      else
      {
        cursorMoveInProgress = false;
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (!cursorMoveInProgress)
      {
        base.OnMouseUp(e);

        Point newLocation = GetCursorLocation(e.Location);

        viewer.SendPointerEvent(MakeButtonMask(e.Button, false), newLocation);
      }
      else
      {
        cursorMoveInProgress = false;
      }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      if (!cursorMoveInProgress)
      {
        base.OnMouseWheel(e);

        // Build a mask of buttons that is pressed right now
        VNCPointerDeviceButton buttonMask = MakeButtonMask(e.Button, true);

        // Prepare the up/down mask
        VNCPointerDeviceButton upDown = 0;
        int toScroll = e.Delta;
        if (toScroll > 0)
        {
          // Should scroll up
          upDown = VNCPointerDeviceButton.BUTTON4;
        }
        else if (toScroll < 0)
        {
          // Should scroll down
          upDown = VNCPointerDeviceButton.BUTTON5;
          // Make the amount to scroll positive
          toScroll = -toScroll;
        }

        // Where to send it?
        Point newLocation = GetCursorLocation(e.Location);

        // Each 120 units of delta is one wheel notch and becomes a press and release of button 4
        // or 5; a partial notch still counts as one, so a delta of 200 sends two clicks.
        for (; toScroll > 0; toScroll -= 120)
        {
          // One press
          viewer.SendPointerEvent(buttonMask | upDown, newLocation);
          // One release
          viewer.SendPointerEvent(buttonMask, newLocation);
        }
      }
      else
      {
        cursorMoveInProgress = false;
      }
    }

    /// <summary>
    /// Gets the cursor location relative to the entire desktop based on the
    /// position of the mouse when the click, move or scroll event has happened
    /// </summary>
    /// <param name="newLocation">
    /// The location of the mouse when the event happened (a coordinate in
    /// the bounds of the client)
    /// </param>
    /// <returns>
    /// The location of the point in the desktop bounds.
    /// Will also set the real cursor to the same location.
    /// </returns>
    private Point GetCursorLocation(Point newLocation)
    {
      // Calculate where the click on the screen was
      Point cursorLocation = PointToImage(newLocation);

      if (VNCViewerControl.relativePointerMode)
      {
          // Store the current cursor assignments
          Point centerOfControl = new Point(Width / 2, Height / 2);
          // The centre is worked out before the clip check, because the cursor is moved back there
          // on every event in relative mode.
          Point centerScreen = this.PointToScreen(centerOfControl);

          // Move the cursor back to the center
          if (newClip.IsEmpty)
          {
              originalClip = Cursor.Clip;
              newClip = new Rectangle(PointToScreen(new Point(0, 0)), Size);

              Cursor.Clip = newClip;
              lastMouseLocation = centerOfControl;

              Capture = true;
          }

          // Set before moving the cursor so the mouse event that the move generates is ignored.
          cursorMoveInProgress = true;

          Cursor.Position = centerScreen;

          Point centerImage = PointToImage(centerOfControl);

          // In relative mode the offset from the image centre is returned instead of an absolute
          // position; at 800 by 600 a click at image point (410, 290) gives (10, -10).
          return new Point(
              cursorLocation.X - centerImage.X, cursorLocation.Y - centerImage.Y);
      }
      else
      {
          // When relative mode has been switched off, any clip and capture left over from it are
          // released here.
          if (!newClip.IsEmpty)
          {
              Cursor.Clip = originalClip;
              newClip = new Rectangle();

              Capture = false;
          }

          lastMouseLocation = newLocation;
      }

      return cursorLocation;
    }

    /// <summary>
    /// Generates a VNC button mask based on what .NET mouse buttons are pressed.
    /// </summary>
    /// <param name="buttons">
    /// The mouse buttons pressed.
    /// </param>
    /// <param name="down">
    /// True if the button event is a press down event.
    /// </param>
    /// <returns>
    /// A VNC button mask for the buttons given.
    /// </returns>
    private static VNCPointerDeviceButton MakeButtonMask(MouseButtons buttons, bool down)
    {
        VNCPointerDeviceButton buttonMask = 0;

        if ((buttons & MouseButtons.Left) != 0)
        {
            if (down)
            {
                buttonMask |= VNCPointerDeviceButton.BUTTON1;
            }
            else
            {
                // Clearing a bit in a mask that starts at zero leaves it zero, so a release always
                // reports no buttons held.
                buttonMask &= ~VNCPointerDeviceButton.BUTTON1;
            }
        }

        if ((buttons & MouseButtons.Middle) != 0)
        {
            if (down)
            {
                buttonMask |= VNCPointerDeviceButton.BUTTON2;
            }
            else
            {
                buttonMask &= ~VNCPointerDeviceButton.BUTTON2;
            }
        }

        if ((buttons & MouseButtons.Right) != 0)
        {
            if (down)
            {
                buttonMask |= VNCPointerDeviceButton.BUTTON3;
            }
            else
            {
                buttonMask &= ~VNCPointerDeviceButton.BUTTON3;
            }
        }

        return buttonMask;
    }

    /// <summary>
    /// Calculates the rotated form of any size
    /// </summary>
    /// <param name="s"> Size of rectangle in unrotated coordinate space </param>
    /// <param name="rot"> Rotation to destination coordinate space </param>
    /// <returns> Size of rectangle in rotated coordinate space </returns>
    public static Size Rotator(Size s, VNCRotation rot)
    {
        switch (rot)
        {
            case VNCRotation.DEGREES_90:
                // Ninety and 270 degrees swap width and height, while 180 keeps the size.
                return new Size(s.Height, s.Width);
            case VNCRotation.DEGREES_180:
                return new Size(s.Width, s.Height);
            case VNCRotation.DEGREES_270:
                return new Size(s.Height, s.Width);
        }
        return s;
    }

    public static Size Rotate(Size s) // For code clarity
    {
        return Rotator(s, currentRotation);
    }
    public static Size Unrotate(Size s) // For code clarity
    {
        return Rotator(s, currentUnrotation);
    }

    /// <summary>
    /// Rotates a point.
    /// </summary>
    /// <param name="p"> Point to rotate (it's coordinates are those of the unrotated coordinate space) </param>
    /// <param name="rot"> Rotation to destination coordinate space </param>
    /// <returns> The rotated point (it's coordinates are those of the rotated coordinate space) </returns>
    public static Point Rotator(Point p, VNCRotation rot)
    {
        switch (rot)
        {
            case VNCRotation.DEGREES_90:
                // Rotation is about the origin and subtracts 1 so pixel indices map onto the same
                // cells: with a 90 degree turn, (0, 0) goes to (-1, 0), and adding the rotated
                // bound's offset brings it back inside the image.
                return new Point(-1 - p.Y, p.X);
            case VNCRotation.DEGREES_180:
                return new Point(-1 - p.X, -1 - p.Y);
            case VNCRotation.DEGREES_270:
                return new Point(p.Y, -1 - p.X);
        }
        return p;
    }
    public static Point Rotate(Point p)
    {
        return Rotator(p, currentRotation);
    }
    public static Point Unrotate(Point p)
    {
        return Rotator(p, currentUnrotation);
    }

    public static Point Rotate(Point p, Rectangle bound)
    {
        Point rp = Rotate(p);
        bound = Rotate(bound);
        // Shifting by the rotated bound's top-left moves results back to coordinates starting at
        // zero; for a 90 degree turn of an 800 by 600 bound, the rotated bound begins at (-600,
        // 0).
        Point offset = new Point(-bound.Left, -bound.Top);
        return new Point(rp.X + offset.X, rp.Y + offset.Y);
    }
    public static Point Unrotate(Point p, Rectangle bound)
    {
        Point rp = Unrotate(p);
        bound = Unrotate(bound);
        Point offset = new Point(-bound.Left, -bound.Top);
        return new Point(rp.X + offset.X, rp.Y + offset.Y);
    }

    /// <summary>
    /// Rotates a rectangle.
    /// </summary>
    /// <param name="r"> Rectangle to rotate (it's coordinates are those of the unrotated coordinate space) </param>
    /// <param name="rot"> Rotation to destination coordinate space (it's coordinates are those of the rotated coordinate space) </param>
    /// <returns> The rotated rectangle </returns>
    public static Rectangle Rotator(Rectangle r, VNCRotation rot)
    {
        switch (rot)
        {
            case VNCRotation.DEGREES_90:
                // Edges are negated so the rectangle keeps covering the same pixels as the point
                // rotation, where a coordinate x maps to -1 - x.
                return Rectangle.FromLTRB(-r.Bottom, r.Left, -r.Top, r.Right);
            case VNCRotation.DEGREES_180:
                return Rectangle.FromLTRB(-r.Right, -r.Bottom, -r.Left, -r.Top);
            case VNCRotation.DEGREES_270:
                return Rectangle.FromLTRB(r.Top, -r.Right, r.Bottom, -r.Left);
        }
        return r;
    }
    public static Rectangle Rotate(Rectangle r)
    {
        return Rotator(r, currentRotation);
    }
    public static Rectangle Unrotate(Rectangle r)
    {
        return Rotator(r, currentUnrotation);
    }

    /// <summary>
    /// Rotates a rectangle.
    /// </summary>
    /// <param name="r"> Rectangle to rotate (it's coordinates are those of the unrotated coordinate space) </param>
    /// <param name="bound"> Bounding Box. </param>
    /// <returns> The rotated rectangle (it's coordinates are those of the rotated coordinate space) </returns>
    public static Rectangle Rotate(Rectangle r, Rectangle bound)
    {
        Rectangle rr = Rotate(r);
        bound = Rotate(bound);
        Point offset = new Point(-bound.X, -bound.Y);
        Point a = new Point(rr.Left + offset.X, rr.Top + offset.Y);
        Point b = new Point(rr.Right + offset.X, rr.Bottom + offset.Y);
        return Rectangle.FromLTRB(a.X, a.Y, b.X, b.Y);
    }
    public static Rectangle Unrotate(Rectangle r, Rectangle bound)
    {
        Rectangle rr = Unrotate(r);
        bound = Unrotate(bound);
        Point offset = new Point(-bound.X, -bound.Y);
        Point a = new Point(rr.Left + offset.X, rr.Top + offset.Y);
        Point b = new Point(rr.Right + offset.X, rr.Bottom + offset.Y);
        return Rectangle.FromLTRB(a.X, a.Y, b.X, b.Y);
    }

    /// <summary>
    /// Converts the given point onto the image, in absolute coordinates.
    /// </summary>
    /// <param name="p"> Point to convert</param>
    /// <returns></returns>
    private Point PointToImage(Point p)
    {
        // Account for possible scaling in .NET PictureBox control
        if (Size != Image.Size)
        {
          // One factor from the width is used for both axes, which assumes the picture box scales
          // the image evenly.
          double scale = (double)Image.Width / Width;
          p.X = (int)(p.X * scale);
          p.Y = (int)(p.Y * scale);
        }

        // The result is clamped to the image so pointer events never fall outside the remote
        // desktop.
        if (p.X < 0)
        {
          p.X = 0;
        }
        if (p.X >= Image.Width)
        { 
          p.X = Image.Width - 1;
        }

        if (p.Y < 0)
        {
          p.Y = 0;
        }
        if (p.Y >= Image.Height)
        { 
          p.Y = Image.Height - 1;
        }

        // Unrotate
        p = Unrotate(p, new Rectangle(0, 0, Image.Width, Image.Height));

        return p;
    }

    /// <summary>
    /// Handles the event that is triggered when the control loses the
    /// keyboard focus.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnLostFocus"/>
    /// </overrides>
    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);

      keyboard.ReleaseAll();
    }

    /// <summary>
    /// Handles the event that is triggered when a key is pressed while
    /// the control has the keyboard focus.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnKeyDown"/>
    /// </overrides>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);

      // Is the key one that we know how to represent as a keysym, and is of
      // the special / action / function key class that must be delivered
      // through the key down process
      uint keySym = VNCViewerSDK.VNCViewerSDK.SpecialKeyToXKeySymbol((uint)e.KeyCode);

      // uint.MaxValue marks a key that has no special keysym; those keys are handled later through
      // the character path.
      if (keySym != uint.MaxValue)
      {
        // Send the key press event, and suppress the .NET key press event to
        // avoid double delivery
        keyboard.Press(e.KeyCode, keySym);

        // Suppressing KeyPress stops the same key being sent again as a character.
        e.SuppressKeyPress = true;
      }

      // The KeyPress event only carries the character, not the key that
      // produced it, so remember the key event for use when the character
      // arrives.
      previousKeyEvent = e;
    }

    /// <summary>
    /// Handles the event that is triggered when a key is pressed while
    /// the control has the keyboard focus.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnKeyPress"/>
    /// </overrides>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
      base.OnKeyPress(e);

      ProcessCharacter(e.KeyChar);
    }

    /// <summary>
    /// Handles the event that is triggered when a key is released while
    /// the control has the keyboard focus.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.OnKeyUp"/>
    /// </overrides>
    protected override void OnKeyUp(KeyEventArgs e)
    {
      base.OnKeyUp(e);

      keyboard.Release(e.KeyCode);
    }

    /// <summary>
    /// Performs processing when a mnemonic is pressed or released.
    /// </summary>
    protected override bool ProcessMnemonic(char c)
    {
      if (VNCViewerControl.runningUnderMono)
      {
        // Mono's conversion of key events to chars is faulty when Num Lock
        // changes as numpad keys are being pressed.  If the current keydown
        // corresponds to one of a numpad key, swallow the character, as
        // we have already sent a keydown event (which is the source of
        // the mnemonics in the first place)
        if ((keyboard.IsPressed(Keys.NumPad0) && c == '0') ||
            (keyboard.IsPressed(Keys.NumPad1) && c == '1') ||
            (keyboard.IsPressed(Keys.NumPad2) && c == '2') ||
            (keyboard.IsPressed(Keys.NumPad3) && c == '3') ||
            (keyboard.IsPressed(Keys.NumPad4) && c == '4') ||
            (keyboard.IsPressed(Keys.NumPad5) && c == '5') ||
            (keyboard.IsPressed(Keys.NumPad6) && c == '6') ||
            (keyboard.IsPressed(Keys.NumPad7) && c == '7') ||
            (keyboard.IsPressed(Keys.NumPad8) && c == '8') ||
            (keyboard.IsPressed(Keys.NumPad9) && c == '9') ||
            (keyboard.IsPressed(Keys.Divide)    && c == '/') ||
            (keyboard.IsPressed(Keys.Subtract)  && c == '-') ||
            (keyboard.IsPressed(Keys.Add)       && c == '+') ||
            (keyboard.IsPressed(Keys.Multiply)  && c == '*') ||
            (keyboard.IsPressed(Keys.Decimal)   && c == '.'))
        {
          // Returning false leaves the mnemonic unhandled, so no second key down is sent for a
          // numeric pad key already pressed.
          return false;
        }
      }

      ProcessCharacter(c);

      return true;
    }

    /// <summary>
    /// Processes a character "as if" it was pressed.
    /// </summary>
    /// <param name="c">
    /// The character to be processed.
    /// </param>
    private void ProcessCharacter(char c)
    {
      uint xKeySymbol = VNCViewerSDK.VNCViewerSDK.UnicodeToXKeySymbol(c);

      if (xKeySymbol != uint.MaxValue)
      {
        // When both Ctrl and Alt are held as AltGr, they are released on the remote side around
        // the character press and pressed again after it, so the character arrives without those
        // modifiers.
        if (keyboard.IsPressed(Keys.ControlKey) &&
            keyboard.IsPressed(Keys.Menu))
        {
          // Alt+Gr mnemonic
          uint ctrlKeysym = keyboard[Keys.ControlKey];
          uint altKeysym  = keyboard[Keys.Menu];
          viewer.SendKeyEvent(VNCKeyEventType.UP, ctrlKeysym);
          viewer.SendKeyEvent(VNCKeyEventType.UP, altKeysym);
          // This dereferences previousKeyEvent without a null check, unlike the branch below.
          keyboard.Press(previousKeyEvent.KeyCode, xKeySymbol);
          viewer.SendKeyEvent(VNCKeyEventType.DOWN, altKeysym);
          viewer.SendKeyEvent(VNCKeyEventType.DOWN, ctrlKeysym);
        }
        else if (previousKeyEvent != null)
        {
          keyboard.Press(previousKeyEvent.KeyCode, xKeySymbol);
        }
      }
      else if (previousKeyEvent != null)
      {
        // We failed, but perhaps we can salvage this from the key code
        c = (char)previousKeyEvent.KeyCode;

        if (Char.IsUpper(c))
          c = Char.ToLower(c);

        xKeySymbol = VNCViewerSDK.VNCViewerSDK.UnicodeToXKeySymbol(c);

        if (xKeySymbol != uint.MaxValue)
          keyboard.Press(previousKeyEvent.KeyCode, xKeySymbol);
      }
    }

    /// <summary>
    /// Handles <c>Tab</c> key presses.
    /// </summary>
    /// <overrides>
    /// <see cref="System.Windows.Forms.PictureBox.IsInputKey"/>
    /// </overrides>
    protected override bool IsInputKey(Keys keyData)
    {
      // Every key, including Tab and the arrows, is handled as input here instead of moving focus
      // within the form.
      return true;
    }

    public void RotateDesktop(VNCRotation rotation)
    {
      if (currentRotation != rotation)
      {
        currentRotation = rotation;
        // A 180 degree turn undoes itself, so only 90 and 270 need a different inverse.
        currentUnrotation = rotation;
        switch (rotation)
        {
            case VNCRotation.DEGREES_90:
                currentUnrotation = VNCRotation.DEGREES_270;
                break;
            case VNCRotation.DEGREES_270:
                currentUnrotation = VNCRotation.DEGREES_90;
                break;
        }
        // The image is assigned again so the picture box redraws using the new rotation.
        Image = pixelBuffer.Image;
      }
    }

    public static VNCRotation Rotation
    {
      get { return currentRotation; }
    }
  }
}
