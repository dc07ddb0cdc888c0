/*
 * Callback signature for Media events; OnMediaEvent matches it and casts sender to Media.
 */
namespace ZenviNex.LanbeNia
{
    public delegate void MediaEventHandler(object sender, MediaEvent.Type type, MediaError error);
}
