/*
 * Identifies the routed view actions: rotation, mirroring and showing an image.
 */
namespace MSG
{
    enum RouteEventId
    {
        Rotation,
        Mirror,
        ShowImage
    }
}
