// Stand-in for the game's UI root (GameUIRoot) and its notification popups (UINotificationController,
// NotificationParams): queued notifications shown one after another over frames.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameUIRoot : MonoBehaviour
{
    static GameUIRoot m_root;

    public UINotificationController notificationController;

    /// <summary>The game's UI, made with its notification controller when first needed.</summary>
    public static GameUIRoot Instance
    {
        get
        {
            if (!m_root)
            {
                GameObject go = new GameObject("GameUIRoot");
                m_root = go.AddComponent<GameUIRoot>();
                m_root.notificationController = go.AddComponent<UINotificationController>();
            }
            return m_root;
        }
    }
}

public class NotificationParams
{
    public string EncounterHeader;
    public string EncounterDescription;
}

public class UINotificationController : MonoBehaviour
{
    public enum NotificationColor { SILVER, PURPLE }

    /// <summary>Frames a notification stays on screen.</summary>
    const int ShowFrames = 30;

    private List<IEnumerator> m_queuedNotifications = new List<IEnumerator>();
    private List<NotificationParams> m_queuedNotificationParams = new List<NotificationParams>();
    private bool m_doingNotification;
    private int m_hideCount;

    public void DoCustomNotification(string header, string description, tk2dSpriteCollectionData collection, int spriteId, NotificationColor notifyColor = NotificationColor.SILVER, bool allowQueueing = false, bool forceSingleLine = false)
    {
        NotificationParams p = new NotificationParams();
        p.EncounterHeader = header;
        p.EncounterDescription = description;
        DoNotificationInternal(p);
    }

    /// <summary>Queues the notification; the queue is pruned to the 2 newest.</summary>
    private void DoNotificationInternal(NotificationParams notifyParams)
    {
        m_queuedNotifications.Add(HandleNotification(notifyParams));
        m_queuedNotificationParams.Add(notifyParams);
        while (m_queuedNotifications.Count > 2)
        {
            m_queuedNotifications.RemoveAt(0);
            if (m_queuedNotificationParams.Count > 0) m_queuedNotificationParams.RemoveAt(0);
        }
    }

    private void Update()
    {
        if (m_doingNotification || m_queuedNotifications.Count == 0) return;
        IEnumerator next = m_queuedNotifications[0];
        m_queuedNotifications.RemoveAt(0);
        if (m_queuedNotificationParams.Count > 0) m_queuedNotificationParams.RemoveAt(0);
        m_doingNotification = true;
        StartCoroutine(next);
    }

    private IEnumerator HandleNotification(NotificationParams notifyParams)
    {
        int hideCount = m_hideCount;
        m_doingNotification = true;
        Console.WriteLine("Notification: " + notifyParams.EncounterHeader + " " + notifyParams.EncounterDescription);
        for (int i = 0; i < ShowFrames && hideCount == m_hideCount; i++) yield return null;
        if (hideCount == m_hideCount) m_doingNotification = false;
    }

    /// <summary>Hides the shown notification and clears the queue (the game calls it when the map opens or on pause).</summary>
    public void ForceHide()
    {
        m_hideCount++;
        m_doingNotification = false;
        m_queuedNotifications.Clear();
        m_queuedNotificationParams.Clear();
    }
}
