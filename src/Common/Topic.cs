/*
 * Reads the SubscriptionTopic service setting once, in the static constructor, and returns it from
 * Value for every later call, or "NoTopic" when the setting is missing.
 */
using  Minotia.Configuration;

namespace MinoTia.WSEventing.Common
{
    public static class Topic
    {
        /// <summary>在這個主題下註冊對象</summary>
        public static string Value { get { return value; } }

        static Topic()
        {
            string ret = ConfigurationManager.ServiceAppSettings["SubscriptionTopic"];
            if (ret==null)
            {
                value = "NoTopic";
            }
            else
            {
                value = ret;
            }
        }

        private static string value;
    }


}
