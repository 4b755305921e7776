/*
 * Completion callback signatures for the app's asynchronous work. They cover posts, social
 * listening on Facebook, Twitter and LinkedIn, keywords, news and ideas, image upload, inbox,
 * account connection, login and analytics. Many report only a bool outcome, while others hand over
 * the loaded data, sometimes as raw Newtonsoft JSON objects or arrays left for the subscriber to
 * parse.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using BeldaTra.Misc;
using BeldaTra.Facebook.Analytics;
using System.Runtime.CompilerServices;

namespace BeldaTra.Core
{
	/// <summary>
	/// The list is passed by reference, so with several subscribers on one multicast delegate, a
	/// change made by one is seen by the rest.
	/// </summary>
	public delegate void GetUpcomingPostsDelegate(List<TableViewItem> items);

	public delegate void GetTorriRexUrlFinished(string url);

	public delegate void DeletePostDelegate(bool success);

	public delegate void FinishedCommentingOnFacebookPost(bool ok);

	public delegate void FinishedLikeingFacebookPost(bool ok);

	// Social
	public delegate void FinishedGettingFacebookListeningData(List<FacebookListeningPostData> data);

	public delegate void FinishedGettingTwitterListeningData(List<TwitterListeningPostData> data);

	public delegate void FinishedGettingTwitterKeywordListeningData(List<TwitterListeningPostData> data, bool hasQuery);

	public delegate void FinishedGettingLinkedInListeningData(List<LinkedInListeningPostData> data);

	/// <summary>
	/// This and the next four tweet callbacks pass two bools, ok and keywords. Since both are
	/// bools, swapping them at a call site still compiles.
	/// </summary>
	public delegate void RepliedToTweetDelegate(bool ok , bool keywords);

	public delegate void FavoritedTweetDelegate(bool ok, bool keywords);

	public delegate void UnfavoritedTweetDelegate(bool ok, bool keywords);

	public delegate void RetweetedTweetDelegate(bool ok, bool keywords);

	public delegate void DeletedTweetDelegate(bool ok, bool keywords);

	public delegate void DeletedFacebookListeningItemDelegate(bool ok);

	//Manage Social Accounts
	public delegate void SetSocialAccountSelectedDelegate(bool ok);

	//Manage Listening 
	public delegate void GotListeningKeywordsDelegate(TwitterKeyword[] keywords);

	public delegate void RemovedListeningKeywordDelegate(bool ok);

	public delegate void SavedListeningKeywordDelegate(bool ok);

	// News
	public delegate void LoadNewsFeedDelegate(List<FeedItem> items, bool add);

	public delegate void LoadedNewsItemDelegate(string source);

	/// <summary>
	/// The saved subscriptions arrive as a raw JArray, and reading its fields is up to the
	/// subscriber.
	/// </summary>
	public delegate void SetNewsSubscriptions(JArray savedSubscriptions);

	public delegate void GotSubscriptionTagsDelegate(bool ok, JArray tagJson);

	public delegate void GotSignupQuestionsDelegate(JObject obj);

	/// <summary>
	/// Like LoadNewsFeedDelegate, this takes an add flag next to the items, here together with an
	/// ok outcome.
	/// </summary>
	public delegate void LoadedIdeasDelegate(bool ok, ObservableCollection<IdeaDataCollection> collection, bool add);

	//UploadImage
	public delegate void UploadedImageDelegate(string uploadedImageUrl);

	//Selecting Social Accounts 
	public delegate void SelectedSocialAccountsDelegate(List<SocialAccount> accounts);

    //inbox 
    public delegate void DidLoadInboxDelegate(List<InboxData> data);

	public delegate void RemoveGPostDelegate(bool ok);

	public delegate void ShouldRefreshPendingPostsDelegate();

    public delegate void ConnectedFacebookToAccount(bool ok);

    public delegate void AddNonpostingSocialAccountCompleted(bool ok);

    public delegate void SetHubsiteDataDelegate(bool ok);

    public delegate void GetOwnedSubscriptions(bool ok, JArray ownedSubscriptions);

	public delegate void FinishedRemovingSocialAccount(bool ok);

	public delegate void CheckLoginFinishedDelegate(bool ok, string data);

	/// <summary>
	/// Hands the username and password back as strings along with the ok outcome.
	/// </summary>
	public delegate void UploadFacebookAccessTokenCompleted(bool ok, string username, string password);

	public delegate void SetReverbDelegate(bool ok);

	public delegate void GotSocialAccountProfileImage(string url);

	/// <summary>
	/// Unlike most completions here, the outcome is an int named okCode rather than a bool, so its
	/// meaning depends on the values the raiser passes.
	/// </summary>
	public delegate void CreatedAccountDelegate(int okCode, string username, string password);

	public delegate void DidLoadResourcesDelegate(JArray data);

	public delegate void GotSingleFacebookAnalyticsDelegate(FacebookAnalyticsData data);

	public delegate void GotFacebookAnalyticsDataDelegate(List<FacebookAnalyticsData> data);

	public delegate void GotHubSiteDataDelegate(JObject rootObject);

	public delegate void SendPostFinished(bool success);

	/// <summary>
	/// Reports its outcome as an int named success, not a bool as SendPostFinished just above does.
	/// </summary>
	public delegate void SendLegacyLoginFinished(int success);

	/// <summary>
	/// The signature does not require error to be empty or null when ok is true.
	/// </summary>
	public delegate void SentPasswordResetDelegate(bool ok, string error);
}
