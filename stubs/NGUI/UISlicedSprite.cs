// Stand-in for the widget kit's UISlicedSprite: a sprite whose border stays unscaled when it is
// stretched. Nothing is drawn, so it is a plain UISprite here.
public class UISlicedSprite : UISprite
{
}
