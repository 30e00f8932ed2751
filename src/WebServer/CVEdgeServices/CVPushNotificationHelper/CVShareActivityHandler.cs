using ApiMsg;
using System;

namespace CVEdgeNotification
{
    public class CVShareActivityHandler
    {
        //Function to process individual Activity.Activity handling function/logic will be called from here.
        public void ProcessShareActivity(EdgeActivity activity)
        {
            try
            {
                if (activity == null || activity.shareId == 0 || activity.shareOwnerId == 0)
                {
                    throw new Exception(string.Format("Share ID and ownerId are mandatory.shareId:[{0}],ownerId:[{1}]", activity?.shareId, activity?.shareOwnerId));
                }
                if(activity.type == EdgeActivityType.EA_Edge_DeleteShare || activity.type == EdgeActivityType.EA_Edge_AutoDeleteShare)
                {
                    Logger.GetLogger().DebugLvl("ProcessShareActivity", 2, "Share will be deleted by Edge Notification");
                }
                else //earlier it was assumed that share will be created/updated after this function call.
                {
                    //Add Subscription for Share First so that New Notifications are sent for Subscribers
                    Logger.GetLogger().DebugLvl("ProcessShareActivity", 2, string.Format("Adding Subscription for Share [{0}]", activity.shareId));
                    CVShareSubscriptionCache subcache = new CVShareSubscriptionCache();
                    subcache.AddShareSubscriptionByShareId(activity.shareId);
                }

                Logger.GetLogger().DebugLvl("ProcessShareActivity", 2, string.Format("Initiating Audit and notification for Share [{0}]", activity.shareId));
                
            }
            catch (Exception ex)
            {
                Logger.GetLogger().logException("ProcessShareActivity", ex);
            }
        }
    }
}
