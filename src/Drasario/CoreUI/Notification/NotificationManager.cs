/*
 * Creates notifications from a serialized list of prefabs under an anchor transform and awaits
 * their outcome. RequestNotification picks the first prefab of the requested type, instantiates
 * and initializes it, keeps it in a running list while Show is awaited, then removes and destroys
 * it and returns the result. ShowSystemNotification builds parameters for a SystemNotification,
 * and CancelNotifications sets Cancel on running notifications of a given type, which ends their
 * pending Show.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Logger = Drasario.Common.Logger;
using Drasario.Common;

namespace Drasario.CoreUI.Notification
{
    public class NotificationManager : IGenericManager<NotificationManager>
    {
        [SerializeField]
        private Transform _anchor;
        [SerializeField]
        private List<INotification> _prefabs;

        private List<INotification> _notificationList = new List<INotification>();

        protected override void Awake()
        {
            base.Awake();

        }
        public async Task<NotificationResult> RequestNotification<t_notif>(INotificationParameters parameters = null) where t_notif : INotification
        {
            t_notif notification = default;
            foreach (var prefab in _prefabs)
            {
                // The as cast also matches prefabs of subclasses of t_notif, so when several
                // match, list order decides which prefab is used.
                notification = prefab as t_notif;
                if (notification != null)
                {
                    break;
                }
            }
            if (notification == null)
            {
                Logger.LogError(GetType().Name, $"No prefab for the notification of type {typeof(t_notif)} was found.");
                // No prefab matched: nothing is instantiated and the caller gets Error.
                return NotificationResult.Error;
            }
            var newNotif = Instantiate(notification, _anchor);
            newNotif.Init(parameters);
            // Tracking the instance is what lets CancelNotifications reach it while Show is still
            // pending.
            _notificationList.Add(newNotif);
            var result = await newNotif.Show();
            _notificationList.Remove(newNotif);
            newNotif.Dispose();

            return result;
        }

        public async Task<NotificationResult> ShowSystemNotification(SystemNotificationLevel level, int code, string message)
        {
            var parameters = new SystemNotificationParameters
            {
                _level = level,
                _code = code,
                _message = message
            };

            return await RequestNotification<SystemNotification>(parameters);
        }

        public void CancelNotifications<t_notif>() where t_notif : INotification
        {
            // Only the result is set here; removal from the list and disposal happen in the
            // RequestNotification call that awaits that notification.
            foreach (var notification in _notificationList)
            {
                if (notification is t_notif)
                {
                    notification.OnCancel();
                }
            }
        }
    }
}
