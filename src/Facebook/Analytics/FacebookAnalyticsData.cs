/*
 * Data-contract model for one post's analytics. FacebookAnalyticsData pairs post metadata with a
 * nested stats object. The stats object holds the post's basic fields and one insight object per
 * metric, each bound to its own JSON key. GetAllDataObjects gathers every metric property into one
 * array, in declaration order, typed as the shared base so callers can treat all metrics alike.
 * DefaultValue and DefaultArrayValue are the two list shapes a metric's "values" entry can take.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldaTra.Facebook.Analytics
{
    /// <summary>
    /// Top-level record for one post: identifying fields plus the Stats object that carries the
    /// fetched metrics.
    /// </summary>
    [DataContract(Name = "")]
    public class FacebookAnalyticsData
    {
        public FacebookAnalyticsData()
        {
        }

        #region Description Params

        /// <summary>
        /// Left null when the payload has no "stats" key, so check it before calling
        /// GetAllDataObjects.
        /// </summary>
        [DataMember(Name = "stats")]
        public FacebookAnalyticsDataStats Stats { get; set; }

        [DataMember(Name = "post_created")]
        public DateTime PostCreated { get; set; }

        [DataMember(Name = "ddate")]
        public string DDate { get; set; }

        [DataMember(Name = "platform_id")]
        public string PlatformId { get; set; }

        [DataMember(Name = "platform_post_id")]
        public string PlatformPostId { get; set; }

        #endregion Description Params
    }

    /// <summary>
    /// Holds the post's own fields (counts, times, message) followed by the metric objects; only
    /// the metric objects take part in GetAllDataObjects.
    /// </summary>
    [DataContract(Name = "stats")]
    public class FacebookAnalyticsDataStats
    {
        public FacebookAnalyticsDataStats()
        {
        }

        #region Basic params 

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "picture")]
        public string Picture { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        /// <summary>
        /// Likes, comments and shares are plain integers on the post itself, separate from the
        /// insight objects below.
        /// </summary>
        [DataMember(Name = "nlikes")]
        public int NumberOfLikes { get; set; }

        [DataMember(Name = "updated_time")]
        public DateTime UpdatedTime { get; set; }

        [DataMember(Name = "created_time")]
        public DateTime CreatedTime { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "ncomments")]
        public int NumberOfComments { get; set; }

        [DataMember(Name = "application")]
        public string Application { get; set; }

        [DataMember(Name = "nshares")]
        public int NumberOfShares { get; set; }

        /// <summary>
        /// Each metric property from here on holds one insight object; its concrete type decides
        /// whether GetValue reads a single integer or returns the base 0.
        /// </summary>
        [DataMember(Name = "post_impressions_paid_unique")]
        public PostImpressionsPaidUnique PostImpressionsPaidUniqueData { get; set; }

        [DataMember(Name = "post_impressions_paid")]
        public PostImpressionsPaid PostImpressionsPaidData { get; set; }

        [DataMember(Name = "post_consumptions")]
        public PostConsumptions PostConsumptionsData { get; set; }

        [DataMember(Name = "post_impressions_viral")]
        public PostImpressionsViral PostImpressionsViralData { get; set; }

        [DataMember(Name = "post_impressions_by_paid_non_paid")]
        public PostImpressionsByPaidNonPaid PostImpressionsByPaidNonPaidData { get; set; }

        [DataMember(Name = "post_stories")]
        public PostStories PostStoriesData { get; set; }

        [DataMember(Name = "post_stories_by_action_type")]
        public PostStoriesByActionType PostStoriesByActionTypeData { get; set; }

        [DataMember(Name = "post_negative_feedback")]
        public PostNegativeFeedback PostNegativeFeedbackData { get; set; }

        [DataMember(Name = "post_story_adds_by_action_type")]
        public PostStoryAddsByActionType PostStoryAddsByActionTypeData { get; set; }

        [DataMember(Name = "post_consumptions_unique")]
        public PostConsumptionsUnique PostConsumptionsUniqueData { get; set; }

        [DataMember(Name = "post_negative_feedback_unique")]
        public PostNegativeFeedbackUnique PostNegativeFeedbackUniqueData { get; set; }

        [DataMember(Name = "post_story_adds")]
        public PostStoryAdds PostStoryAddsData { get; set; }

        [DataMember(Name = "post_consumptions_by_type_unique")]
        public PostConsumptionsByTypeUnique PostConsumptionsByTypeUniqueData { get; set; }

        [DataMember(Name = "post_storytellers_by_action_type")]
        public PostStorytellersByActionType PostStorytellersByActionTypeData { get; set; }

        [DataMember(Name = "post_engaged_users")]
        public PostEngagedUsers PostEngagedUsersData { get; set; }

        [DataMember(Name = "post_impressions_fan_paid")]
        public PostImpressionsFanPaid PostImpressionsFanPaidData { get; set; }

        [DataMember(Name = "post_impressions_by_story_type")]
        public PostImpressionsByStoryType PostImpressionsByStoryTypeData { get; set; }

        [DataMember(Name = "post_impressions_by_type")]
        public PostImpressionsByType PostImpressionsByTypeData { get; set; }

        [DataMember(Name = "post_impressions")]
        public PostImpressions PostImpressionsData { get; set; }

        [DataMember(Name = "post_impressions_fan_paid_unique")]
        public PostImpressionsFanPaidUnique PostImpressionsFanPaidUniqueData { get; set; }

        [DataMember(Name = "post_impressions_by_story_type_unique")]
        public PostImpressionsByStoryTypeUnique PostImpressionsByStoryTypeUniqueData { get; set; }

        [DataMember(Name = "post_impressions_unique")]
        public PostImpressionsUnique PostImpressionsUniqueData { get; set; }

        [DataMember(Name = "post_impressions_viral_unique")]
        public PostImpressionsViralUnique PostImpressionsViralUniqueData { get; set; }

        [DataMember(Name = "post_impressions_by_paid_non_paid_unique")]
        public PostImpressionsByPaidNonPaidUnique PostImpressionsByPaidNonPaidUniqueData { get; set; }

        [DataMember(Name = "post_negative_feedback_by_type")]
        public PostNegativeFeedbackByType PostNegativeFeedbackByTypeData { get; set; }

        [DataMember(Name = "post_impressions_organic_unique")]
        public PostImpressionsOrganicUnique PostImpressionsOrganicUniqueData { get; set; }

        [DataMember(Name = "post_impressions_organic")]
        public PostImpressionsOrganic PostImpressionsOrganicData { get; set; }

        [DataMember(Name = "post_story_adds_unique")]
        public PostStoryAddsUnique PostStoryAddsUniqueData { get; set; }

        [DataMember(Name = "post_negative_feedback_by_type_unique")]
        public PostNegativeFeedbackByTypeUnique PostNegativeFeedbackByTypeUniqueData { get; set; }

        [DataMember(Name = "post_impressions_fan_unique")]
        public PostImpressionsFanUnique PostImpressionsFanUniqueData { get; set; }

        [DataMember(Name = "post_impressions_fan")]
        public PostImpressionsFan PostImpressionsFanData { get; set; }

        [DataMember(Name = "post_storytellers")]
        public PostStorytellers PostStorytellersData { get; set; }

        /// <summary>
        /// Builds a new array on every call, holding the same object references as the properties.
        /// Metrics missing from the payload stay null, so consumers must skip null entries before
        /// calling GetValue. For example, a payload with only "post_impressions" yields an array of
        /// full length whose single non-null entry sits at index 18, the nineteenth slot, matching
        /// PostImpressionsData's place in the declaration order.
        /// </summary>
        public FacebookAnalyticsDataObject[] GetAllDataObjects()
        {
            // Order follows the property declarations above; a new metric needs both a property
            // and an entry here, or it will not show up in the array.
            return new FacebookAnalyticsDataObject[]
            {
                PostImpressionsPaidUniqueData,
                PostImpressionsPaidData,
                PostConsumptionsData,
                PostImpressionsViralData,
                PostImpressionsByPaidNonPaidData,
                PostStoriesData,
                PostStoriesByActionTypeData,
                PostNegativeFeedbackData,
                PostStoryAddsByActionTypeData,
                PostConsumptionsUniqueData,
                PostNegativeFeedbackUniqueData,
                PostStoryAddsData,
PostConsumptionsByTypeUniqueData,
                PostStorytellersByActionTypeData,
                PostEngagedUsersData,
                PostImpressionsFanPaidData,
                PostImpressionsByStoryTypeData,
                PostImpressionsByTypeData,
                PostImpressionsData,
                PostImpressionsFanPaidUniqueData,
                PostImpressionsByStoryTypeUniqueData,
                PostImpressionsUniqueData,
                PostImpressionsViralUniqueData,
                PostImpressionsByPaidNonPaidUniqueData,
                PostNegativeFeedbackByTypeData,
                PostImpressionsOrganicUniqueData,
                PostImpressionsOrganicData,
                PostStoryAddsUniqueData,
                PostNegativeFeedbackByTypeUniqueData,
                PostImpressionsFanUniqueData,
                PostImpressionsFanData,
                PostStorytellersData
            };
        }

        #endregion Basic params 
    }

    /// <summary>
    /// Scalar metric values: a list of entries each carrying one integer, of which
    /// DefaultFacebookDataObject.GetValue reads only the first.
    /// </summary>
    [DataContract(Name = "values")]
    public class DefaultValue : List<ValueObject>
    {
        public DefaultValue()
        {
        }
    }

    /// <summary>
    /// List-valued metric values: each entry's value is a list of untyped elements.
    /// </summary>
    [DataContract(Name = "values")]
    public class DefaultArrayValue : List<ValueObjectArray>
    {
        public DefaultArrayValue()
        {
        }
    }

    public class ValueObject
    {
        public ValueObject()
        {
        }

        /// <summary>
        /// Integer count read by GetValue when this entry is first in the list.
        /// </summary>
        [DataMember(Name = "value")]
        public int Value { get; set; }
    }

    public class ValueObjectArray
    {
        public ValueObjectArray()
        {
        }

        /// <summary>
        /// Elements are kept as whatever objects the serializer produces; nothing here constrains
        /// their type.
        /// </summary>
        [DataMember(Name = "value")]
        public System.Collections.Generic.List<object> Value { get; set; }
    }
}
