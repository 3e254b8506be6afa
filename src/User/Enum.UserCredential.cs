namespace DRAVETIA.User
{
    /// <summary>
    /// Enum representing possibles users credentials supported.
    /// </summary>
    enum UserCredential
    {
        /// <summary>
        /// UNKNOWN is -1 and there is no zero member, so a default-initialized value matches no
        /// named credential.
        /// </summary>
        UNKNOWN = -1,

        /// <summary>
        /// FR_GUID
        /// </summary>
        FR_GUID = 1,

        /// <summary>
        /// GameUserID is set by the developer
        /// </summary>
        GAME_USER_ID = 2,

        /// <summary>
        /// FacebookID
        /// </summary>
        FACEBOOK_ID = 3,

        /// <summary>
        /// GooglePlusID
        /// </summary>
        GOOGLEPLUS_ID = 4,

        /// <summary>
        /// TwitterID
        /// </summary>
        TWITTER_ID = 5,

        /// <summary>
        /// GameCenterID
        /// </summary>
        GAMECENTER_ID = 6,

        /// <summary>
        /// GooglePlayID
        /// </summary>
        GOOGLEPLAY_ID = 7
    }
}
