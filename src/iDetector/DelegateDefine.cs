/*
 * Declares delegate types and enums shared by callers: an image-data callback, a one-argument
 * action, a frame display callback, player events and save errors.
 */
namespace iDetector
{
    public delegate void UpdateTiffAttrDelegate(ref TelmeNiaImageData image);
    public delegate void OneParamAction<T>(T param);
}
namespace Cinema
{
    public delegate void DisplayImage(byte[] data, int width, int height);

    public enum Enum_PlayerEvent : int
    {
        /// <summary>
        /// Starting at 1 makes the following events 2 to 7.
        /// </summary>
        Player_Start = 1,
        Player_Stop,
        Player_StepForward,
        Player_StepBackward,
        Player_FastPlay,
        Player_SlowPlay,
        Player_Goto, //通知播放线程播放指定帧
    }

    public delegate void PlayerEventHandler(Enum_PlayerEvent enm_event);

    internal enum save_error
    {
        /// <summary>
        /// OK is 0; the error members follow as 1 and 2.
        /// </summary>
        OK = 0,
        FilePath_Null,
        Invalid_FileType,
    }
}
