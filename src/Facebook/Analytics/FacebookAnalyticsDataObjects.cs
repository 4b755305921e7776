/*
 * Class hierarchy for the metric objects held by FacebookAnalyticsDataStats. The base carries a
 * title and a virtual GetValue that returns 0. DefaultFacebookDataObject overrides GetValue to
 * return the first integer in its values. ArrayValueFacebookDataObject and the paid/non-paid
 * breakdown types do not override it, so they report 0 through the base type. Most concrete
 * classes are empty subclasses that only give each metric its own type for its stats property.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldaTra.Facebook.Analytics
{
    /// <summary>
    /// Common type for GetAllDataObjects, so callers can read a title and value from any metric
    /// without knowing its shape.
    /// </summary>
    public class FacebookAnalyticsDataObject
    {
        public FacebookAnalyticsDataObject()
        {
        }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Default 0 is what list-valued and breakdown metrics report, since they do not override
        /// this.
        /// </summary>
        public virtual int GetValue()
        {
            return 0;
        }
    }

    /// <summary>
    /// Base for the metrics whose values are single integers; GetValue reports the first one.
    /// </summary>
    public class DefaultFacebookDataObject : FacebookAnalyticsDataObject
    {
        [DataMember(Name = "values")]
        public DefaultValue Values { get; set; }

        /// <summary>
        /// Reads only the first entry. For example, values [{value:12},{value:30}] returns 12. A
        /// null Values throws NullReferenceException, and an empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override int GetValue()
        {
            return Values[0].Value;
        }
    }

    /// <summary>
    /// Base for the metrics whose values are lists.
    /// </summary>
    public class ArrayValueFacebookDataObject : FacebookAnalyticsDataObject
    {
        /// <summary>
        /// No GetValue override, so these metrics report 0 through the base type.
        /// </summary>
        [DataMember(Name = "values")]
        public DefaultArrayValue Values { get; set; }
    }

    /// <summary>
    /// Same layout as PostImpressionsByPaidNonPaidUnique, for the non-unique count.
    /// </summary>
    public class PostImpressionsByPaidNonPaid : FacebookAnalyticsDataObject
    {
        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "period")]
        public string Period { get; set; }

        /// <summary>
        /// Each entry holds an unpaid/total/paid breakdown rather than a single integer, so
        /// GetValue here returns the base 0.
        /// </summary>
        [DataMember(Name = "values")]
        public PostValueUnpaidTotalPaid Values { get; set; }
    }

    /// <summary>
    /// Scalar metric: GetValue returns its first integer value.
    /// </summary>
    public class PostImpressionsPaidUnique : DefaultFacebookDataObject
    {
        public PostImpressionsPaidUnique()
        {
        }
    }

    #region OTHER POSITIVE

    public class PostImpressionsPaid : DefaultFacebookDataObject
    {
        public PostImpressionsPaid()
        {
        }
    }

    public class PostConsumptions : DefaultFacebookDataObject
    {
        public PostConsumptions()
        {
        }
    }

    public class PostImpressionsViral : DefaultFacebookDataObject
    {
        public PostImpressionsViral()
        {
        }
    }


    /// <summary>
    /// One entry per reported period or value, each wrapping an UnpaidTotalPaidValue.
    /// </summary>
    public class PostValueUnpaidTotalPaid : List<UnpaidTotalPaidObject>
    {
        public PostValueUnpaidTotalPaid()
        {
        }
    }

    public class UnpaidTotalPaidObject
    {
        public UnpaidTotalPaidObject()
        {
        }

        [DataMember(Name = "value")]
        public UnpaidTotalPaidValue Value { get; set; }
    }

    /// <summary>
    /// Three counts stored exactly as parsed. Total is not derived from the other two, so
    /// {unpaid:40, total:55, paid:15} and any inconsistent triple are kept as given.
    /// </summary>
    public class UnpaidTotalPaidValue
    {

        public UnpaidTotalPaidValue()
        {
        }

        [DataMember(Name = "unpaid")]
        public int Unpaid { get; set; }

        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "paid")]
        public int Paid { get; set; }
    }


    public class PostStories : DefaultFacebookDataObject
    {
        public PostStories()
        {
        }
    }

    /// <summary>
    /// List-valued metric: its values are lists of objects, and GetValue returns 0.
    /// </summary>
    public class PostStoriesByActionType : ArrayValueFacebookDataObject
    {
        public PostStoriesByActionType()
        {
        }
    }

    #endregion OTHER POSITIVE

    #region OTHERS NEGATIVE

    /// <summary>
    /// Scalar metric: GetValue returns the first integer of its values.
    /// </summary>
    public class PostNegativeFeedback : DefaultFacebookDataObject
    {
        public PostNegativeFeedback()
        {
        }
    }

    #endregion OTHERS NEGATIVE

    #region OTHERS

    /// <summary>
    /// List-valued metric with the same shape as the other action-type breakdowns; it reports 0
    /// through GetValue.
    /// </summary>
    public class PostStoryAddsByActionType : ArrayValueFacebookDataObject
    {
        public PostStoryAddsByActionType()
        {
        }
    }

    #endregion OTHERS

    #region AUX

    public class PostConsumptionsUnique : DefaultFacebookDataObject
    {
        public PostConsumptionsUnique()
        {
        }
    }

    public class PostNegativeFeedbackUnique : DefaultFacebookDataObject
    {
        public PostNegativeFeedbackUnique()
        {
        }
    }

    public class PostStoryAdds : DefaultFacebookDataObject
    {
        public PostStoryAdds()
        {
        }
    }

    /// <summary>
    /// List-valued: the per-type elements stay as untyped objects in ValueObjectArray.Value.
    /// </summary>
    public class PostConsumptionsByTypeUnique : ArrayValueFacebookDataObject
    {
        public PostConsumptionsByTypeUnique()
        {
        }
    }

    public class PostStorytellersByActionType : ArrayValueFacebookDataObject
    {
        public PostStorytellersByActionType()
        {
        }
    }

    public class PostEngagedUsers : DefaultFacebookDataObject
    {
        public PostEngagedUsers()
        {
        }
    }

    public class PostStoryAddsByActionTypeUnique : ArrayValueFacebookDataObject
    {
        public PostStoryAddsByActionTypeUnique()
        {
        }
    }

    public class PostImpressionsFanPaid : DefaultFacebookDataObject
    {
        public PostImpressionsFanPaid()
        {
        }
    }

    public class PostImpressionsByStoryType : ArrayValueFacebookDataObject
    {
        public PostImpressionsByStoryType()
        {
        }
    }

    /// <summary>
    /// Declared as a scalar metric, so GetValue reads the first integer entry of its values.
    /// </summary>
    public class PostImpressionsByType : DefaultFacebookDataObject
    {
        public PostImpressionsByType()
        {
        }
    }

    public class PostImpressions : DefaultFacebookDataObject
    {
        public PostImpressions()
        {
        }
    }

    public class PostImpressionsFanPaidUnique : DefaultFacebookDataObject
    {
        public PostImpressionsFanPaidUnique()
        {
        }
    }

    public class PostImpressionsByStoryTypeUnique : ArrayValueFacebookDataObject
    {
        public PostImpressionsByStoryTypeUnique()
        {
        }
    }

    public class PostImpressionsUnique : DefaultFacebookDataObject
    {
        public PostImpressionsUnique()
        {
        }
    }

    public class PostImpressionsViralUnique : DefaultFacebookDataObject
    {
        public PostImpressionsViralUnique()
        {
        }
    }

    /// <summary>
    /// Same breakdown shape as PostImpressionsByPaidNonPaid, with id and name fields as well;
    /// GetValue stays at the base 0.
    /// </summary>
    public class PostImpressionsByPaidNonPaidUnique : FacebookAnalyticsDataObject
    {
        public PostImpressionsByPaidNonPaidUnique()
        {
        }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "period")]
        public string Period { get; set; }

        /// <summary>
        /// List of unpaid/total/paid entries; read totals from Values[i].Value, because GetValue
        /// does not reach them.
        /// </summary>
        [DataMember(Name = "values")]
        public PostValueUnpaidTotalPaid Values { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

    }

    /// <summary>
    /// List-valued metric; it contributes 0 through GetValue.
    /// </summary>
    public class PostNegativeFeedbackByType : ArrayValueFacebookDataObject
    {
        public PostNegativeFeedbackByType()
        {
        }
    }

    public class PostImpressionsOrganicUnique : DefaultFacebookDataObject
    {
        public PostImpressionsOrganicUnique()
        {
        }
    }

    public class PostImpressionsOrganic : DefaultFacebookDataObject
    {
        public PostImpressionsOrganic()
        {
        }
    }

    public class PostStoryAddsUnique : DefaultFacebookDataObject
    {
        public PostStoryAddsUnique()
        {
        }
    }

    public class PostNegativeFeedbackByTypeUnique : ArrayValueFacebookDataObject
    {
        public PostNegativeFeedbackByTypeUnique()
        {
        }
    }

    public class PostImpressionsFanUnique : DefaultFacebookDataObject
    {
        public PostImpressionsFanUnique()
        {
        }
    }

    public class PostImpressionsFan : DefaultFacebookDataObject
    {
        public PostImpressionsFan()
        {
        }
    }

    /// <summary>
    /// Scalar metric and the last entry returned by GetAllDataObjects.
    /// </summary>
    public class PostStorytellers : DefaultFacebookDataObject
    {
        public PostStorytellers()
        {
        }
    }

    #endregion AUX
}
