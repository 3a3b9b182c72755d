// One line said in the Twitch chat.
public class TwitchChatMessage
{
	public string message;
}
