/*
 * Holds the text of reserved tokens as public string constants, each a word between two pairs of
 * percent signs, so other code can name a token instead of spelling out its text. Because they are
 * const, the C# compiler copies each value into every assembly that reads it. Changing a token's
 * text therefore reaches another assembly only after that assembly is rebuilt.
 */
namespace Drasario.Core.Localization
{
    /// <summary>
    /// Static and holding only constants, so it is never instantiated; code reads a token as
    /// ReservedStrings.NAME.
    /// </summary>
    public static class ReservedStrings
    {
        /// <summary>
        /// A token is exactly the text written here, case included: %%playerNickname%% and
        /// %%PlayerNickname%% are different strings.
        /// </summary>
        public const string PLAYER_NICKNAME = "%%playerNickname%%";
        public const string PLAYER_LEVEL = "%%playerLevel%%";
        public const string MAX_CONCURRENT_CONSTRUCTIONS = "%%maxConcurrentConstructions%%";
        public const string CURRENCY_TYPE = "%%currencyType%%";
        public const string SOCIAL_NETWORK = "%%socialNetwork%%";
        public const string ERROR_MESSAGE = "%%errorMessage%%";
        public const string PRICE = "%%price%%";
        public const string PLAYER_STARS = "%%playerStars%%";
        public const string DETAILS = "%%details%%";
        public const string COUNT = "%%count%%";
        /// <summary>
        /// COUNT and COUNT2 are separate tokens, so one text can carry two different counts;
        /// CAR_NAME and CAR_NAME2 follow the same pattern.
        /// </summary>
        public const string COUNT2 = "%%count2%%";
        public const string DATE = "%%date%%";
        public const string START_DATE = "%%startDate%%";
        public const string END_DATE = "%%endDate%%";
        /// <summary>
        /// The text ends in uppercase ID, unlike the constant name, so a template must spell it
        /// supportID exactly.
        /// </summary>
        public const string SUPPORTID = "%%supportID%%";
        public const string DURATION = "%%duration%%";
        public const string TIME = "%%time%%";
        /// <summary>
        /// The token text is plural, timeHours, though the constant is TIME_HOUR.
        /// </summary>
        public const string TIME_HOUR = "%%timeHours%%";
        public const string TIME_MINUTES = "%%timeMinutes%%";
        public const string REMAINING_TIME = "%%remainingTime%%";
        public const string POINTS = "%%points%%";
        public const string DEVICE_MODEL = "%%deviceModel%%";
        public const string COUNTRY = "%%country%%";
        public const string PLAYER_NUMBER = "%%playerNumber%%";
        public const string STYLE = "%%style%%";
        public const string UNIT = "%%unit%%";
        public const string YEAR = "%%year%%";
        public const string XP = "%%xp%%";
        /// <summary>
        /// %%level%% is a separate token from %%playerLevel%%, and a text holding one does not
        /// contain the other's string.
        /// </summary>
        public const string LEVEL = "%%level%%";
        public const string EXTRA_CONTENT_PERCENT = "%%extraContentPercent%%";
        public const string OPPONENT_NICKNAME = "%%opponentNickname%%";
        public const string CHALLENGE_TIME_GAP = "%%challengeTimeGap%%";
        public const string PART_TYPE = "%%partType%%";
        public const string PART_LEVEL = "%%partLevel%%";
        public const string CAR_CATEGORY = "%%carCategory%%";
        public const string CAR_NAME = "%%carName%%";
        public const string CAR_NAME2 = "%%carName2%%";
        public const string CAR_MODEL = "%%carModel%%";
        public const string MANUFACTURER = "%%manufacturer%%";
        public const string PART_CATEGORY = "%%partCategory%%";
        public const string PERF_STAT = "%%perfStat%%";
        public const string RARITY = "%%rarity%%";
        public const string BUILDING_RANK = "%%buildingRank%%";
        public const string BUILDING_NAME = "%%buildingName%%";
        public const string ITEM_AMOUNT = "%%itemAmount%%";
        /// <summary>
        /// This is the only token written entirely in uppercase inside the percent signs, and it
        /// differs from %%itemAmount%%.
        /// </summary>
        public const string AMOUNT = "%%AMOUNT%%";
        public const string ENGINEER_NAME = "%%engineerName%%";
        public const string JOB_NAME = "%%jobName%%";
        public const string TIP_NUMBER = "%%tipNumber%%";
        public const string EVENT_NAME = "%%eventName%%";
        public const string CURRENT_CHAMPIONSHIP_RANK = "%%currentChampionshipRank%%";
        public const string CHAMPIONSHIP_NAME = "%%championshipName%%";
        public const string TICKET_NUMBER = "%%ticketNumber%%";
        public const string LAP_NUMBER = "%%lapNumber%%";
        /// <summary>
        /// The token text is suggestedPI, with the letters in the opposite order from the constant
        /// name; use the constant or that exact spelling.
        /// </summary>
        public const string SUGGESTED_IP = "%%suggestedPI%%";
        public const string CHAMPIONSHIP_RACES_COUNT = "%%championshipRacesCount%%";
        public const string CURRENT_RACE_INDEX = "%%currentRaceIndex%%";
        public const string STAR_COUNT = "%%starCount%%";
        public const string RACE_NAME = "%%raceName%%";
        public const string CURRENT_RANKING = "%%currentRanking%%";
        public const string GAME_MODE = "%%gameMode%%";
        /// <summary>
        /// The token text drops the race prefix of the constant name, giving %%segment%% here and
        /// %%difficulty%% below.
        /// </summary>
        public const string RACE_SEGMENT = "%%segment%%";
        public const string RACE_DIFFICULTY = "%%difficulty%%";
        public const string SPEED = "%%speed%%";
        public const string REWARD_LIST = "%%rewardList%%";
        public const string REWARD_TYPE = "%%rewardType%%";
        public const string REWARD_COUNT = "%%rewardCount%%";
        public const string REPAIR_SPEED = "%%repairSpeed%%";
        public const string RESOURCE_NAME = "%%resourceName%%";
        /// <summary>
        /// CURRENT_LEAGUE_NAME maps to plain %%leagueName%%, while the next and previous league
        /// tokens keep their prefix in the text.
        /// </summary>
        public const string CURRENT_LEAGUE_NAME = "%%leagueName%%";
        public const string NEXT_LEAGUE_NAME = "%%nextLeagueName%%";
        public const string PREVIOUS_LEAGUE_NAME = "%%previousLeagueName%%";
        public const string LEAGUE_SEASON_NAME = "%%leagueSeasonName%%";
        public const string LEAGUE_TIER = "%%leagueTier%%";
        public const string FACEBOOK_SOCIAL_ACTION = "%%facebookSocialAction%%";
        public const string GAMECENTER_SOCIAL_ACTION = "%%gameCenterSocialAction%%";
        public const string GOOGLEPLAY_SOCIAL_ACTION = "%%googlePlaySocialAction%%";
        public const string DEEP_LINK = "%%deepLink%%";
        public const string CODE = "%%code%%";
        /// <summary>
        /// The e of eSport stays lowercase in both eSport tokens.
        /// </summary>
        public const string ESPORT_TEAM_NAME = "%%eSportTeamName%%";
        public const string ESPORT_CONTEST_NAME = "%%eSportContestName%%";
        /// <summary>
        /// The text says Leaderboards, plural, unlike the constant name.
        /// </summary>
        public const string PLAYER_IN_LEADERBOARD_COUNT = "%%playerInLeaderboardsCount%%";
        public const string TICKET_REFILL_DELAY = "%%ticketRefillDelay%%";
        /// <summary>
        /// From here to the end, every token text ends in Command except the two alternative axis
        /// ones.
        /// </summary>
        public const string BACK_CANCEL_COMMAND = "%%backCancelCommand%%";
        public const string APPLY_COMMAND = "%%applyCommand%%";
        public const string EXIT_COMMAND = "%%exitCommand%%";
        public const string RESUME_COMMAND = "%%resumeCommand%%";
        public const string MENU_COMMAND = "%%menuCommand%%";
        public const string ALTERNATIVE_MENU_COMMAND = "%%alternativeMenuCommand%%";
        public const string ALTERNATIVE_MENU2_COMMAND = "%%alternativeMenu2Command%%";
        public const string ALTERNATIVE_MENU3_COMMAND = "%%alternativeMenu3Command%%";
        public const string INTERACT_COMMAND = "%%interactCommand%%";
        public const string TURN_COMMAND = "%%turnCommand%%";
        public const string AXIS_COMMAND = "%%axisCommand%%";
        public const string ALTERNATIVE_AXIS_LEFT = "%%alternativeAxisLeft%%";
        public const string ALTERNATIVE_AXIS_RIGHT = "%%alternativeAxisRight%%";
        public const string ZOOM_IN_COMMAND = "%%zoomInCommand%%";
        public const string ZOOM_OUT_COMMAND = "%%zoomOutCommand%%";
        public const string CURSOR_MOVEMENT_COMMAND = "%%cursorMovementCommand%%";
        public const string WHEEL_AXIS_COMMAND = "%%wheelAxisCommand%%";
        public const string ACCELERATION_COMMAND = "%%accelerationCommand%%";
        public const string BRAKE_COMMAND = "%%brakeCommand%%";
        public const string HAND_BRAKE_COMMAND = "%%handBrakeCommand%%";
        public const string REWIND_COMMAND = "%%rewindCommand%%";
        public const string MIRROR_COMMAND = "%%mirrorCommand%%";
        public const string PAUSE_COMMAND = "%%pauseCommand%%";
        public const string CAMERA_COMMAND = "%%cameraCommand%%";
        /// <summary>
        /// The two rewind constants map to %%forwardCommand%% and %%backwardCommand%%, without the
        /// rewind word of their names.
        /// </summary>
        public const string REWIND_FORWARD_COMMAND = "%%forwardCommand%%";
        public const string REWIND_BACKWARD_COMMAND = "%%backwardCommand%%";
    }
}
