/*
 * Provides two lighting editors that write straight into BlockEditor.Instance.Sun and the block
 * scene. SunTool shows sun rotation and inclination editors; its HandleInput copies their values
 * to the sun on every call, but the model is relit only when Update Lighting is clicked.
 * LightingDialog does the same for direct, ambient and base light strengths, and sets the
 * background color through the editor's shared color picker. Closing the dialog with Continue
 * rebuilds the model with the new values. Each UpdateValues call loads the current values back
 * into the editors.
 */
using System;
using System.Linq;
using PixelEngine;
using BlockLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

using Utility = PixelEngine.PixUtil;


namespace BlockEdit {
  public class SunTool: EditTool {
    #region Object

    public SunTool() {
      ToolUI = new VerticalStack{ChildSpacing = 5 * PixGame.PixelScale, VerticalPadding = 6 * PixGame.PixelScale,
                                  HorizontalAlignment = EHorizontalAlignment.Left, AbsorbAllInput = true};
      // Rotation wraps past a full turn, while inclination is capped at 90 degrees.
      sunRotation = new LeftRightAngleEditor("SunRotation") {WrapAround = true, HorizontalAlignment = EHorizontalAlignment.Right};
      ToolUI.Children.Add(sunRotation);
      sunInclination = new LeftRightAngleEditor("SunInclination") {HorizontalAlignment = EHorizontalAlignment.Right};
      sunInclination.MaxValue = 90;
      ToolUI.Children.Add(sunInclination);
      var buttonStack = new HorizontalStack{HorizontalAlignment = EHorizontalAlignment.Center};
      ToolUI.Children.Add(buttonStack);
      buttonStack.Children.Add(new ImageTouchButton("UpdateLighting", "UpdateLighting"));
      buttonStack.Children.Add(new ImageTouchButton("ShowHelp", "Help"));
      // The editors are loaded from the sun, so the editor's Sun must exist when this tool is
      // built.
      UpdateValues();
    }
    #endregion

    private LeftRightValueEditor sunRotation = null;
    private LeftRightValueEditor sunInclination = null;

    public void UpdateValues() {
      // Rotation is shown with the sign of the sun's left-right angle flipped, and HandleInput
      // flips it back when writing, so the round trip keeps the sun's own sign.
      sunRotation.Value = Utility.ToDegrees(Utility.ToPositiveAngle(-BlockEditor.Instance.Sun.LeftRightAngle));
      sunInclination.Value = Utility.ToDegrees(Utility.ToPositiveAngle(BlockEditor.Instance.Sun.UpDownAngle));
    }

    public override void HandleInput(PixInputManager inputManager) {
      base.HandleInput(inputManager);
      // Runs on every call, after base input handling, so the sun always follows the editors; the
      // mesh is only rebuilt when UpdateModel is called.
      BlockEditor.Instance.Sun.SetRotation(-Utility.ToRadians(sunRotation.Value), Utility.ToRadians(sunInclination.Value));
      if (inputManager.WasClicked("ShowHelp")) {
        PixGame.Instance.PlaySound("MenuSelect");
        BlockEditor.Instance.ShowContinuePopup("Sun Rotation: the direction the sun shines from,\n  around the model.\n\nSun Inclination: the height of the sun above the\n  horizon, up to 90 degrees.\n\nUpdate Lighting: relights the model with the new\n  sun direction.");
      }
      if (inputManager.WasClicked("UpdateLighting")) {
        PixGame.Instance.PlaySound("MenuSelect");
        BlockEditor.Instance.UpdateModel();
      }
    }
  }

  public class LightingDialog: InputDialog{
    #region Object
    public LightingDialog(): base (PopupGameState.DefaultPopupNinePatch) {
      var vStack = new VerticalStack{HorizontalAlignment = EHorizontalAlignment.Right};
      SetContents(vStack);
      vStack.ChildSpacing = 5 * PixGame.PixelScale;
      directStrength = new LeftRightValueEditor("Direct") {HorizontalAlignment = EHorizontalAlignment.Right};
      vStack.Children.Add(directStrength);
      ambientStrength = new LeftRightValueEditor("Ambient") {HorizontalAlignment = EHorizontalAlignment.Right};
      vStack.Children.Add(ambientStrength);
      ambientBase = new LeftRightValueEditor("Base") {HorizontalAlignment = EHorizontalAlignment.Right};
      vStack.Children.Add(ambientBase);

      var hStack = new HorizontalStack{ChildSpacing = 4 * PixGame.PixelScale, HorizontalAlignment = EHorizontalAlignment.Right};
      vStack.Children.Add(hStack);
      hStack.Children.Add(new TextBlock("Background Color"));
      // A clickable swatch whose inner element, padded by the wrapper, shows the current
      // background color.
      var backgroundColorPatch = new NinePatch(PixUI.DefaultUnpressedNinePatch) {Width = 16 * PixGame.PixelScale, 
                                                                             Height = 16 * PixGame.PixelScale,
                                                                             ClickAction = BackgroundColorClicked};
      hStack.Children.Add(backgroundColorPatch);
      var wrapper = new UIElementWrapper
                          {HorizontalPadding = 2 * PixGame.PixelScale, VerticalPadding = 2 * PixGame.PixelScale};
      backgroundColorPatch.Child = wrapper;
      backgroundColor = new UIElement {BackgroundColor = BlockEditor.Instance.BlockScene.BackgroundColor};
      wrapper.Child = backgroundColor;

      // Continue closes the dialog and runs Exit; Help leaves the dialog open.
      AddInput(new DialogInput{Text = "Continue", ButtonName = "ContinueOrBack", Action = Exit, CloseOnInput = true});
      AddInput(new DialogInput{Text = "Help", ButtonName = "Help", Action = ShowHelp, CloseOnInput = false});
      UpdateValues();
    }
    #endregion

    private LeftRightValueEditor directStrength = null;
    private LeftRightValueEditor ambientStrength = null;
    private LeftRightValueEditor ambientBase = null;
    private UIElement backgroundColor;

    public void UpdateValues() {
      directStrength.Value = BlockEditor.Instance.Sun.DirectStrength;
      ambientStrength.Value = BlockEditor.Instance.Sun.AmbientStrength;
      ambientBase.Value = BlockEditor.Instance.Sun.AmbientBase;
      backgroundColor.BackgroundColor = BlockEditor.Instance.BlockScene.BackgroundColor;
    }

    /// <summary>
    /// The color picker is shared, so its starting color and FinishAction are set again on each
    /// click to target the scene background.
    /// </summary>
    private void BackgroundColorClicked(UIElement element) {
      PixGame.Instance.PlaySound("MenuSelect");
      BlockEditor.Instance.ColorPicker.SetColor(BlockEditor.Instance.BlockScene.BackgroundColor);
      BlockEditor.Instance.ColorPicker.FinishAction = SetBackgroundColor;
      BlockEditor.Instance.ShowPopup(BlockEditor.Instance.ColorPicker);
    }

    /// <summary>
    /// Updates the scene and the swatch together so the dialog matches the chosen color.
    /// </summary>
    private void SetBackgroundColor(PixColor color) {
      BlockEditor.Instance.BlockScene.BackgroundColor = color;
      backgroundColor.BackgroundColor = color;
    }
    
    /// <summary>
    /// The strengths are copied to the sun on every call; relighting waits for Exit.
    /// </summary>
    public override void HandleInput(PixInputManager inputManager) {
      base.HandleInput(inputManager);
      BlockEditor.Instance.Sun.DirectStrength = directStrength.Value;
      BlockEditor.Instance.Sun.AmbientStrength = ambientStrength.Value;
      BlockEditor.Instance.Sun.AmbientBase = ambientBase.Value;
    }

    /// <summary>
    /// Rebuilds the model so the new lighting values show on it.
    /// </summary>
    public void Exit() {
      BlockEditor.Instance.UpdateModel();
    }

    public void ShowHelp() {
      BlockEditor.Instance.ShowContinuePopup("Direct: the amount of light coming directionally\n  from the sun.\n\nAmbient: the amount of light coming indirectly when\n  surfaces are not occluded.\n\nBase: the base amount of light received by all surfaces.");
    }
  }
}
