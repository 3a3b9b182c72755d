using System;
using UnityEngine;
using UnityEngine.Events;

// Twitch chat client. The chat server is the host: it hands each line said in the channel to ReceiveChatLine.
public class TwitchIRC : MonoBehaviour
{
	[Serializable]
	public class MessageEvent : UnityEvent<TwitchChatMessage> { }

	public MessageEvent messageRecievedEvent = new MessageEvent();
	public string channel;

	public void SwitchUsername(string username)
	{
		channel = username;
	}

	public void ReceiveChatLine(string line)
	{
		messageRecievedEvent.Invoke(new TwitchChatMessage { message = line });
	}
}
