// Stand-in for the author's engine (PixelEngine): game states with popups, input dialogs and menus.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace PixelEngine
{
    /// <summary>
    /// A game state with a screen (Element) and a stack of popups. While a popup is open it alone
    /// gets the touches and, in Update, the frame's input.
    /// </summary>
    public class PopupGameState
    {
        private readonly List<UIElement> popups = new List<UIElement>();

        public static PixImage DefaultPopupNinePatch { get; set; }

        public UIElement Element { get; protected set; }

        internal List<UIElement> Popups { get { return popups; } }

        protected bool HasPopup { get { return popups.Count > 0; } }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        /// <summary>The top popup handles the input, which is then cleared for the state's own code.</summary>
        public virtual void Update(float secondsElapsed)
        {
            if (popups.Count > 0)
            {
                popups[popups.Count - 1].HandleInput(PixGame.InputManager);
                PixGame.InputManager.ClearPressed();
            }
        }

        public virtual void DrawImages()
        {
        }

        public void ShowPopup(UIElement popup)
        {
            popup.PopupOwner = this;
            popups.Add(popup);
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        /// <summary>A dialog with the text over one button an input; with no inputs a plain message.</summary>
        public void ShowPopup(string text, params DialogInput[] inputs)
        {
            var dialog = new InputDialog(DefaultPopupNinePatch);
            dialog.SetContents(new TextBlock(text));
            foreach (var input in inputs) dialog.AddInput(input);
            ShowPopup(dialog);
        }

        public void ShowContinuePopup(string text)
        {
            ShowPopup(text, new DialogInput { Text = "Continue", ButtonName = "Continue" });
        }

        /// <summary>Closes the top popup.</summary>
        public void ClosePopup()
        {
            if (popups.Count > 0) ClosePopup(popups[popups.Count - 1]);
        }

        internal void ClosePopup(UIElement popup)
        {
            popups.Remove(popup);
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        protected void CloseAllPopups()
        {
            popups.Clear();
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }
    }

    public class DialogInput
    {
        public DialogInput()
        {
            CloseOnInput = true;
        }

        public string Text { get; set; }
        public string ButtonName { get; set; }
        public Action Action { get; set; }
        public bool CloseOnInput { get; set; }
    }

    /// <summary>
    /// Contents over a row of buttons, one a DialogInput. When an input's button name is clicked
    /// the dialog closes first (when CloseOnInput), then the input's Action runs.
    /// </summary>
    public class InputDialog : NinePatch
    {
        private readonly UIElementWrapper contents;
        private readonly HorizontalStack buttons;
        private readonly List<DialogInput> inputs = new List<DialogInput>();

        public InputDialog(PixImage image)
            : base(image)
        {
            HorizontalPadding = VerticalPadding = 4 * PixGame.PixelScale;
            var stack = new VerticalStack { ChildSpacing = 4 * PixGame.PixelScale };
            Child = stack;
            contents = new UIElementWrapper { HorizontalAlignment = EHorizontalAlignment.Center };
            stack.Children.Add(contents);
            buttons = new HorizontalStack { HorizontalAlignment = EHorizontalAlignment.Center, ChildSpacing = 4 * PixGame.PixelScale };
            stack.Children.Add(buttons);
        }

        protected static PixImage DefaultPopupNinePatch { get { return PopupGameState.DefaultPopupNinePatch; } }

        protected float ContentsHorizontalPadding
        {
            get { return contents.HorizontalPadding; }
            set { contents.HorizontalPadding = value; }
        }

        protected float ContentsVerticalPadding
        {
            get { return contents.VerticalPadding; }
            set { contents.VerticalPadding = value; }
        }

        protected internal void SetContents(UIElement contents)
        {
            this.contents.Child = contents;
        }

        protected internal void AddInput(DialogInput input)
        {
            inputs.Add(input);
            buttons.Children.Add(new DialogButton(input.ButtonName, input.Text));
        }

        public override void HandleInput(PixInputManager inputManager)
        {
            foreach (var input in inputs)
            {
                if (!inputManager.WasClicked(input.ButtonName)) continue;
                if (input.CloseOnInput && PopupOwner != null) PopupOwner.ClosePopup(this);
                if (input.Action != null) input.Action();
                return;
            }
        }
    }

    public class GameMenuItem
    {
        public string Name { get; set; }
        public bool ExitOnSelect { get; set; }
        public Action SelectAction { get; set; }
        public Action AfterExitAction { get; set; }
    }

    /// <summary>
    /// A button an item. The chosen item runs in the next update: its SelectAction, then the close
    /// action when ExitOnSelect, then its AfterExitAction.
    /// </summary>
    public class GameMenu : UIElement
    {
        private readonly Action closeAction;
        private readonly VerticalStack stack;
        private int chosen = -1;

        public GameMenu(List<GameMenuItem> items, Action closeAction)
        {
            MenuItems = items;
            this.closeAction = closeAction;
            HorizontalPadding = VerticalPadding = 4 * PixGame.PixelScale;
            stack = new VerticalStack { ChildSpacing = 2 * PixGame.PixelScale };
            Children.Add(stack);
        }

        public List<GameMenuItem> MenuItems { get; private set; }

        private class MenuButton : TextTouchButton
        {
            private readonly GameMenu menu;
            private readonly int index;

            public MenuButton(GameMenu menu, int index)
                : base(null, menu.MenuItems[index].Name)
            {
                this.menu = menu;
                this.index = index;
                HorizontalAlignment = EHorizontalAlignment.Stretch;
            }

            protected override void WasClicked()
            {
                menu.chosen = index;
            }
        }

        internal override Vector2 MeasureContent()
        {
            if (stack.Children.Count != MenuItems.Count)
            {
                stack.Children.Clear();
                for (int i = 0; i < MenuItems.Count; i++) stack.Children.Add(new MenuButton(this, i));
                stack.Measure();
            }
            return base.MeasureContent();
        }

        public override void HandleInput(PixInputManager inputManager)
        {
            if (chosen < 0) return;
            var item = MenuItems[chosen];
            chosen = -1;
            if (item.SelectAction != null) item.SelectAction();
            if (item.ExitOnSelect && closeAction != null) closeAction();
            if (item.AfterExitAction != null) item.AfterExitAction();
        }
    }
}
