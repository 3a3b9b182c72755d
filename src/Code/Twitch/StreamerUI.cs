/*
 * Runs a Twitch chat vote for a yearly bonus. Chat lines starting with "vote " add one to the
 * count of their second word. Update shows the counts of the bonus keys on their labels and polls
 * the channel lookup started by TwitchUsername; a good lookup turns on twitch mode and switches
 * the chat username. At each new year in twitch mode the top bonus becomes activeBonus, which
 * other code reads, a banner shows for 5 s, resource bonuses add 20, and all counts drop to zero.
 */
using System;
using System.Collections.Generic;
using Assets.Code;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Text.RegularExpressions;

public enum TwitchBonuses
{
	None,
	Dragon,
	Raider,
	Flood,
	Crops,
	Axe,
	SafeYear,
	Wood,
	Stone,
	Gold
}

public class StreamerUI : MonoBehaviour
{
	SlideAnim animator;
	public static StreamerUI inst;
	/// <summary>
	/// Counts keyed by the word exactly as typed; only keys equal to a TwitchBonusToString value
	/// reach the labels or the winner.
	/// </summary>
	Dictionary<string, int> votes = new Dictionary<string, int>();
	Regex voteStringMatcher;

	public Text dragonVoteUI, raiderVoteUI, floodVoteUI, cropsVoteUI, axeVoteUI, safeVoteUI, woodVoteUI, stoneVoteUI, goldVoteUI;

	public GameObject banner;
	public Text bannerTitle, bannerDescription;
	public Image check;

	bool twitchMode = false;

	public TwitchBonuses activeBonus;

	void Awake()
	{
		// Matches "vote " in any letter case followed by at least one character.
		voteStringMatcher = new Regex(@"^vote .+", RegexOptions.IgnoreCase);
		animator = GetComponent<SlideAnim>();
		inst = this;
		Visible(false);
		banner.GetComponent<SlideAnim>().Play(SlideAnim.PlayMode.out_);
		GetComponent<TwitchIRC>().messageRecievedEvent.AddListener(ChatProcessor);
	}

	/// <summary>
	/// The words chat must type for each bonus; None and any other value give an empty string.
	/// </summary>
	public static string TwitchBonusToString(TwitchBonuses bonus)
	{
		switch(bonus)
		{
		case TwitchBonuses.Dragon:
			return "dragon";
		case TwitchBonuses.Raider:
			return "raider";
		case TwitchBonuses.Flood:
			return "flood";
		case TwitchBonuses.Crops:
			return "crops";
		case TwitchBonuses.Axe:
			return "axe";
		case TwitchBonuses.SafeYear:
			return "safe";
		case TwitchBonuses.Wood:
			return "木头";
		case TwitchBonuses.Stone:
			return "石头";
		case TwitchBonuses.Gold:
			return "金币";
		}
		return string.Empty;
	}

	public bool TwitchMode
	{
		get
		{
			return twitchMode;
		}
	}

	WWW usernameLookup;
	public string usernameLookupSite = "https://api.twitch.tv/kraken/channels/";
	string pendingUsername;
	/// <summary>
	/// Debounced: each call hides the check, cancels a pending lookup timer and starts the lookup
	/// 0.5 s later, so quick successive calls look up only the last name.
	/// </summary>
	public void TwitchUsername(string username)
	{
		ShowCheck(false);
		if(seq != null)
			seq.Kill();
		seq = DOTween.Sequence();
		seq.AppendInterval(0.5f);
		seq.AppendCallback(()=>{
			SetUsername(username);
		});
	}

	public void ResetVotes()
	{
		votes.Clear();
	}

	public void ToggleVisible()
	{
		Visible(!visible);
	}

	bool visible = false;
	public void Visible(bool visible)
	{
		this.visible = visible;
		if (visible)
			animator.Play(SlideAnim.PlayMode.in_);
		else
			animator.Play(SlideAnim.PlayMode.out_);
	}

	TextChanger<int> dragonChanger, raiderChanger, floodChanger, cropsChanger, axeChanger, safeChanger, woodChanger, stoneChanger, goldChanger;
	void Update()
	{
		// The TextChangers are built on the first Update and reused after.
		if(dragonChanger == null)
		{
			dragonChanger = new TextChanger<int>(dragonVoteUI, 0);
			raiderChanger = new TextChanger<int>(raiderVoteUI, 0);
			floodChanger = new TextChanger<int>(floodVoteUI, 0);
			cropsChanger = new TextChanger<int>(cropsVoteUI, 0);
			axeChanger = new TextChanger<int>(axeVoteUI, 0);
			safeChanger = new TextChanger<int>(safeVoteUI, 0);
            woodChanger = new TextChanger<int>(woodVoteUI, 0);
            stoneChanger = new TextChanger<int>(stoneVoteUI, 0);
            goldChanger = new TextChanger<int>(goldVoteUI, 0);
        }

		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Dragon)))
			dragonChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Dragon)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Raider)))
			raiderChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Raider)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Flood)))
			floodChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Flood)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Crops)))
			cropsChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Crops)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Axe)))
			axeChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Axe)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.SafeYear)))
			safeChanger.Update(votes[TwitchBonusToString(TwitchBonuses.SafeYear)]);
		if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Wood)))
			woodChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Wood)]);
        if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Stone)))
            stoneChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Stone)]);
        if(votes.ContainsKey(TwitchBonusToString(TwitchBonuses.Gold)))
            goldChanger.Update(votes[TwitchBonusToString(TwitchBonuses.Gold)]);

        // The lookup counts as good only if the request had no error and the body does not contain
        // "error"; it is then cleared so the result is handled once.
        if(usernameLookup != null && usernameLookup.isDone)
		{
			string response = System.Text.Encoding.UTF8.GetString(usernameLookup.bytes);
			if(string.IsNullOrEmpty(usernameLookup.error) && !response.Contains("error"))
			{
				ShowCheck(true);
				GetComponent<TwitchIRC>().SwitchUsername(pendingUsername);
			}
			else
				ShowCheck(false);
			usernameLookup = null;
		}
    }

	void ShowCheck(bool show)
	{
		if(show)
			check.transform.DOScale(1.0f, 0.1f);
		else
			check.transform.DOScale(0.0f, 0.1f);

		// Twitch mode follows the check mark, so it is on only after a good lookup.
		twitchMode = show;

	}

	void SetUsername(string username)
	{
		pendingUsername = username;
		usernameLookup = new WWW(usernameLookupSite+pendingUsername);
	}

	private void ChatProcessor(TwitchChatMessage msg)
	{
		if(msg.message.Length > 0 && voteStringMatcher.IsMatch(msg.message))
		{
			string[] words = msg.message.Split(' ');
			// Takes the second space-separated word, cut to 20 characters: "vote Dragon now"
			// counts under "Dragon", separate from "dragon".
			string proposedWinner = words[1].Substring(0, Math.Min(20, words[1].Length));
			if(!votes.ContainsKey(proposedWinner))
                votes[proposedWinner] = 0;
			votes[proposedWinner]++;
		}
	}

	/// <summary>
	/// Scans bonuses in enum order and needs strictly more votes to take the lead, so ties go to
	/// the earlier bonus and no votes give None; e.g. dragon 3 and axe 3 pick Dragon. Also sets
	/// activeBonus.
	/// </summary>
	public TwitchBonuses GetWinningVote()
	{
		TwitchBonuses winner = TwitchBonuses.None;
        int currentMax = 0;

		foreach(TwitchBonuses bonus in Enum.GetValues(typeof(TwitchBonuses)))
		{
			if(bonus == TwitchBonuses.None)
				continue;

			if(votes.ContainsKey(TwitchBonusToString(bonus)))
			{
				int vote = votes[TwitchBonusToString(bonus)];
				if(vote > currentMax)
				{
					winner = bonus;
					currentMax = vote;
				}
			}
		}
		activeBonus = winner;
		return winner;
	}

	/// <summary>
	/// Slides the banner in, then out again after 5 s.
	/// </summary>
	void ShowBanner(string title, string description)
	{
		bannerTitle.text = title;
		bannerDescription.text = description;
		banner.GetComponent<SlideAnim>().Play(SlideAnim.PlayMode.in_);
		Sequence s = DOTween.Sequence();
		s.AppendInterval(5.0f);
		s.AppendCallback(()=>{
			banner.GetComponent<SlideAnim>().Play(SlideAnim.PlayMode.out_);
		});
	}

	Sequence seq;

	public void OnNewYear()
	{
		// Cleared first, so outside twitch mode no bonus carries into the year.
		activeBonus = TwitchBonuses.None;
		if(TwitchMode)
		{
			Visible(false);

			activeBonus = GetWinningVote();
			switch (activeBonus)
			{
			case TwitchBonuses.Dragon:
                ShowBanner("巨龙！", "你的村子准备沦为火海吧。");
				break;
			case TwitchBonuses.Flood:
                ShowBanner("洪水", "这个季节将要暴雨不断。");
				break;
			case TwitchBonuses.Crops:
                ShowBanner("庄稼满地", "田地产出加倍");
				break;
			case TwitchBonuses.Axe:
                ShowBanner("熟练的伐木工", "伐木工产出加倍");
				break;
			case TwitchBonuses.SafeYear:
                ShowBanner("平安年", "今年没有灾难！");
				break;
			case TwitchBonuses.Wood:
				// Wood and stone go into the keep only when one exists; gold goes straight to the
				// player's resources.
				ResourceAmount woodAmount = ResourceAmount.Make(FreeResourceType.Tree, 20);
				if (Player.inst.keep) Player.inst.keep.Deposit(ref woodAmount);
                ShowBanner("木头加成", "这里是额外20木头！");
                break;
            case TwitchBonuses.Stone:
                    ResourceAmount stoneAmount = ResourceAmount.Make(FreeResourceType.Stone, 20);
                    if (Player.inst.keep) Player.inst.keep.Deposit(ref stoneAmount);
                    ShowBanner("石头加成", "这里是额外20石头！");
                    break;
            case TwitchBonuses.Gold:
                    ResourceAmount goldAmount = ResourceAmount.Make(FreeResourceType.Gold, 20);
                    Player.inst.Resources.Add(goldAmount);
                    ShowBanner("金币加成", "这里是额外20金币！");
                    break;
            }

            // Keys are copied because setting values while enumerating the dictionary's key
            // collection would invalidate the enumerator; counts are zeroed, not removed, so the
            // labels fall to 0.
            List<string> keys = new List<string>(votes.Keys);
			foreach(string k in keys)
				votes[k] = 0;
		}
	}
}
