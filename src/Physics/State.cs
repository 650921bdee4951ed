using SdlDotNet;

namespace Physics
{
    /// <summary>
    /// Press lifecycle of an input: the two "was" states last one frame between the steady states.
    /// </summary>
    enum State
    {
        isReleased, //not pressed
        wasPressed, //one frame only
        isPressed,  //multiple frames
        wasReleased,//one frame only
    }
}
