/*
 * Numbered game room modes: sandbox, classic, plunder and campaign, with fixed values 0 to 3.
 */
namespace Caldalin {
    internal enum GameRoomMode
    {
        /// <summary>沙盒模式</summary>
        Sandbox = 0,

        /// <summary>经典模式</summary>
        Classic = 1,

        /// <summary>掠夺模式</summary>
        Plunder = 2,

        /// <summary>战役模式</summary>
        Campaign = 3
    }
}
