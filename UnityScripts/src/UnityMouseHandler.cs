using Microsoft.Xna.Framework;
using PixelEngine;
using UnityEngine;
using Vector2 = Microsoft.Xna.Framework.Vector2;

#pragma warning disable 618

/// <summary>
/// Turns mouse events into one touch for the game, with screen positions divided by the game's
/// screen scale.
/// </summary>
public class UnityMouseHandler : MonoBehaviour
{
  bool haveEvent = false, mouseIsDown = false;
  PixTouch touch = new PixTouch { TouchID = 128 };



  void Start()
  {
  }

  void LateUpdate()
  {
    // A held mouse is sent every frame, even without a new event, so drags keep updating.
    if (haveEvent || mouseIsDown)
    {
      PixGame.InputManager.HandleTouch(PixGame.Instance.UserInterface, touch);
    }
    // After each frame the touch goes on as Held, so a press or drag is sent once and a held
    // mouse stays one touch until the lift (Lost) ends it.
    touch.TouchState = EPixTouchState.Held;
    haveEvent = false;
  }

  void OnGUI()
  {
    switch (Event.current.type)
    {
      case EventType.MouseDown:
        haveEvent = true;
        touch.TouchState = EPixTouchState.Pressed;
        // Dividing by ScreenScale maps window pixels to game units, for example x 480 at scale 2
        // gives 240.
        touch.Position = new Vector2(Event.current.mousePosition.x / PixGame.ScreenScale, Event.current.mousePosition.y / PixGame.ScreenScale);
        mouseIsDown = true;
        break;
      case EventType.MouseDrag:
        haveEvent = true;
        touch.TouchState = EPixTouchState.Held;
        touch.Position = new Vector2(Event.current.mousePosition.x / PixGame.ScreenScale, Event.current.mousePosition.y / PixGame.ScreenScale);
        mouseIsDown = true;
        break;
      case EventType.MouseUp:
        haveEvent = true;
        // Lost marks the end of the touch while the last event is still sent this frame.
        touch.TouchState = EPixTouchState.Lost;
        touch.Position = new Vector2(Event.current.mousePosition.x / PixGame.ScreenScale, Event.current.mousePosition.y / PixGame.ScreenScale);
        mouseIsDown = false;
        break;
    }
  }
}
