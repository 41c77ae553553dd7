/*
 * Value lists for message-board dialogs: body icons, button backgrounds, the button that was
 * pressed, which text part is addressed, and platform visibility. Every member carries an explicit
 * number; PlatformVisibility is the only Flags bit mask.
 */
using UnityEngine;

namespace MessageBoard
{
    /// <summary>
    /// Values run from 0 to 28 without gaps, and the social-service icons come in groups of a base
    /// icon followed by In and Out variants.
    /// </summary>
    public enum BodyIcon
    {
        None = 0,

        Alert = 1,
        Cancel = 2,
        Destroy = 3,
        Dollar = 4,
        FastTracking = 5,
        SocialEngineerCooldown = 6,
        SocialEngineerWorking = 7,
        Gold = 8,
        Info = 9,
        NewCar = 10,
        Padlock = 11,
        Premium = 12,
        Question = 13,
        Rewind = 14,
        Success = 15,
        Ticket = 16, 
        League = 17,
        
        Facebook = 18,
        FacebookIn = 19,
        FacebookOut = 20,
        
        GameCenter = 21,
        GameCenterIn = 22,
        GameCenterOut = 23,
        
        GooglePlay = 24,
        GooglePlayIn = 25,
        GooglePlayOut = 26,

        Membership = 27,
        
        Ranking = 28
    }

    public enum ButtonBackground
    {
        None_Confirm = 0,
        None_Cancel = 1,
        CashShop = 2,
        Next = 3,
        Share = 4,
        FacebookConnect = 5,
        GameCenterConnect = 6,
        GooglePlayConnect = 7,
        Purchase = 8,
    }

    public enum DialogButtonResult
    {
        Confirm = 0,
        Cancel = 1,
        Other = 2,
    }

    public enum DialogTextPart
    {
        Body = 0,
        Buttons = 1,
        Title = 2,
    }

    /// <summary>
    /// Each platform has its own bit; combine them with OR and test them with AND.
    /// </summary>
    [System.Flags]
    public enum PlatformVisibility
    {
        Android = 1 << 0,
        iOS = 1 << 1,
        tvOS = 1 << 2,
        Standalone = 1 << 3,
        /// <summary>
        /// Everything is its own bit, with value 16, and not the OR of the four platform bits (15),
        /// so a mask holding all four platforms does not contain it.
        /// </summary>
        Everything = 1 << 4,
    }
}
