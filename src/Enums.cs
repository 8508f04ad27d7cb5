namespace Dalvanix
{
    /// <summary>
    /// Which hands a finger-driven feature applies to.
    /// </summary>
    internal enum FingerHands
    {
        Both,
        LeftOnly,
        RightOnly,
    }

    /// <summary>
    /// Button choices for the kick; every option except BothSticksClick is a single tap.
    /// </summary>
    internal enum KickBind
    {
        RightB_Tap,
        RightA_Tap,
        LeftY_Tap,
        LeftX_Tap,
        RightStickClick_Tap,
        LeftStickClick_Tap,
        BothSticksClick,
    }

    internal enum RailAim
    {
        EyeThroughHand,
        Arm,
        Look,
    }

    /// <summary>
    /// Button pairs that open the quick menu: hold the first, tap the second. The quick menu
    /// cycles them in this order.
    /// </summary>
    internal enum MenuBind
    {
        LeftY_RightB,
        LeftY_RightA,
        LeftX_LeftY,
        RightA_RightB,
    }
}
