namespace PelbeTro.ViewModels;
/// <summary>消息气泡中的一段（文字或图片）；桌面版气泡直接绑定 DisplayContent/ImageUrls，这里只作 MessageParts 的元素类型。</summary>
public class MessagePart
{
}
