/*
 * Named choices for the systems' settings, split over two namespaces. A setting holds the member
 * itself, so the member's name is what a player is shown and picks, and renaming a member changes
 * that choice.
 */
namespace JaldeMex
{
    // The menu choices of the systems. Each goes to CreateEnum.

    public enum LeadLeg { Left, Right }

    public enum ProneButton { RightStickDown, LeftStickDown, RightStickClick, LeftStickClick, A, B, X, Y, MenuOnly }

    public enum PlaceButton { X, Y, A }

    public enum NvMode { Green, Thermal }

    public enum CamMode { HandHeld, ChestFirstPerson, Selfie }

    public enum CamQuality { Low, Medium, High }

    public enum HomingMode { AppliedGunsOnly, AnyGun }

    public enum CamoStyle { Woodland, Desert, Ghillie }

    public enum CamoPreset { Woodland, Desert, Snow, Arctic, Tiger, OrangeTiger, BloodRed, Gold, Digital, MyPicture }

    public enum LockGunMode { AnyGun, MarkedGunsOnly }

    /// <summary>
    /// Each value equals its tube count, so a cast to int gives 1, 2, 4 or 8 without any lookup.
    /// </summary>
    public enum GoggleTubes { One = 1, Two = 2, Four = 4, Eight = 8 }

}

namespace SoldierSpawner
{
    public enum ClipButton { LeftStick, X, Y }

    public enum LeanSide { ByButton, AlwaysRight, AlwaysLeft }
}
