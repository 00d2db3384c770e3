using System;
using PixelEngine;
using UnityEngine;

#pragma warning disable 618

public class VoxelMakerUnityHost : UnityHost
{
  public class BuildAndroid
  {
    static BuildAndroid()
    {
      if (Application.platform != RuntimePlatform.Android) { return; }
      var version = new AndroidJavaClass("android.os.Build");
      Manufacturer = version.GetStatic<string>("MANUFACTURER");
      Model = version.GetStatic<string>("MODEL");
    }

    public static string Model { get; set; }
    public static string Manufacturer { get; set; }
  }

  void Start()
  {
    var androidSupportsTouch = true;
    var isTouchOnly = true;
    IsTrialMode = false;      // we have separate free and pro

    // The store type is fixed here, so the Amazon check below only runs if this is changed to
    // GooglePlay.
    PixelEngine.AppStore.StoreType = EAppStore.SamsungAppstore;

    // The free build adds "Free" to this id, while upsell always points at the full id.
    const string androidAppName = "com.CyviVel.VoxelMaker";
    // Amazon check:
    // set this to GooglePlay if we want to use the amazon store on amazon boxes, for non-existent notouch testing
    if (AppStore.StoreType == EAppStore.GooglePlay &&
        BuildAndroid.Manufacturer == "Amazon" &&
        BuildAndroid.Model.StartsWith("AFT"))
    {
      PixelEngine.AppStore.StoreType = EAppStore.AmazonAppstore;
    }
    // Set touch to not supported
    if (AppStore.StoreType == EAppStore.AmazonAppstore)
    {
      // Amazon set-top boxes have no touch screen, so touch support and touch-only mode are both
      // turned off.
      androidSupportsTouch = isTouchOnly = false;
    }
    switch (AppStore.StoreType)
    {
      case EAppStore.GooglePlay:
      case EAppStore.AmazonAppstore:
        AppStore.AppID = IsTrialMode ? androidAppName + "Free" : androidAppName;
        AppStore.UpsellAppID = androidAppName;
        PixGame.WebsiteURL = "http://www.cyvivel.com/p/android.html";
        break;
      case EAppStore.SamsungAppstore:
        AppStore.AppID = IsTrialMode ? androidAppName + "Free" : androidAppName;
        AppStore.UpsellAppID = androidAppName;
        PixGame.WebsiteURL = "http://www.cyvivel.com/p/android.html";
        break;
      case EAppStore.BarnesAndNoble:
        // This store gets no app or upsell id, only its own website.
        AppStore.AppID = null;
        AppStore.UpsellAppID = null;
        PixGame.WebsiteURL = "http://www.cyvivel.com/p/nook.html";
        break;
    }
    //do this after setting Store type since the input is different when Stores are involved
    var mouse = new GameObject("MouseHandler");
    // The handler is made after the store type is set, since input depends on the store.
    MouseHander = mouse.AddComponent<UnityMouseHandler>();

    //see above code for Amazon
    PixGame.SupportsTouch = androidSupportsTouch;
    PixGame.IsTouchOnly = isTouchOnly;
    var game = new BlockEdit.BlockEditGame(Screen.width, Screen.height);
    // The scale is set before the game starts so that touch positions divided by ScreenScale
    // already match.
    game.SetScreenScale(240, 359, 0, 0, 1);
    StartGame(game);
  }
}
