/*
 * Collects a date of birth through three free-text fields for day, month and year. The continue
 * button stays enabled only while the fields form a real calendar date, and on continue
 * DorvoliaService is asked to validate that date for the player's region. Each end-of-edit handler
 * recomputes _currentDateOfBirth, which DateOfBirth exposes as the last valid date seen, and month
 * and year edits first trim a day that has become too large. The fields start filled with today's
 * date, and continue starts disabled until an edit produces a valid date. Format, network, age and
 * server messages all overwrite the same error label.
 */
using System;
using System.Threading.Tasks;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Drasario.Core.Localization;
using Drasario.GCU3.Network;
using Drasario.Common;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu to answer the age question
    /// </summary>
    public sealed class MyDorvoliaNewAccountDateOfBirthMenu : IMyDorvoliaMenu<MyDorvoliaNewAccountDateOfBirthMenuContext>
    {
        #region Serialized fields
        /// <summary>
        /// Field displaying the day
        /// </summary>
        [SerializeField] private TMP_InputField _dayInputField = default;

        /// <summary>
        /// Field displaying the month
        /// </summary>
        [SerializeField] private TMP_InputField _monthInputField = default;

        /// <summary>
        /// Field displaying the year
        /// </summary>
        [SerializeField] private TMP_InputField _yearInputField = default;

        /// <summary>
        /// Error message understandable by the player
        /// </summary>
        [SerializeField] private TextMeshProUGUI _errorText = default;

        /// <summary>
        /// Error message indicating the format of the date
        /// </summary>
        [SerializeField] LocalizedString _invalidDateFormatString;

        /// <summary>
        /// Error message indicating the player is to young
        /// </summary>
        [SerializeField] LocalizedString _notEligibleString;

        /// <summary>
        /// Error message indicating a network error
        /// </summary>
        [SerializeField] private LocalizedString _networkErrorText = default;
        #endregion
        
        /// <summary>
        /// Starts at the current local date and is replaced only when ComputeDateFromFields sees a
        /// valid combination. It therefore never holds an invalid date, but it can lag behind
        /// fields that are still being edited.
        /// </summary>
        private System.DateTime _currentDateOfBirth = System.DateTime.Now;
        
        private int Day
        {
            // A non-numeric or empty field yields -1, which DateTime rejects, so such input always
            // fails IsValidDate. Month and Year behave the same way.
            get => int.TryParse(_dayInputField.text, out int day) ? day : -1;
        }
        
        private int Month
        {
            get => int.TryParse(_monthInputField.text, out int month) ? month : -1;
        }

        private int Year
        {
            get => int.TryParse(_yearInputField.text, out int year) ? year : -1;
        }

        internal System.DateTime DateOfBirth => _currentDateOfBirth;

        protected override void Awake()
        {
            // Runs before the edit listeners are attached, so filling the fields with the initial
            // date triggers none of the handlers below.
            SetFieldsFromDate(_currentDateOfBirth);
            
            base.Awake();

            _dayInputField.onEndEdit.AddListener(OnDayEditEnded);
            _monthInputField.onEndEdit.AddListener(OnMonthEditEnded);
            _yearInputField.onEndEdit.AddListener(OnYearEditEnded);

            // Sets the format message text but keeps it hidden. Continue stays disabled until an
            // edit produces a valid date.
            EnableInvalidFormatDate(false);
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            if (_dayInputField != null)
                _dayInputField.onEndEdit.RemoveListener(OnDayEditEnded);

            if (_monthInputField != null)
                _monthInputField.onEndEdit.RemoveListener(OnMonthEditEnded);

            if (_yearInputField != null)
                _yearInputField.onEndEdit.RemoveListener(OnYearEditEnded);

            base.OnDestroy();
        }

        public override void Hide()
        {
            _errorText.enabled = false;
            
            base.Hide();
        }

        /// <inheritdoc cref="IMyDorvoliaMenu.TryContinue"/>
        protected override async Task<bool> TryContinue()
        {
            // Revalidates the live field text rather than relying on _currentDateOfBirth, because
            // the fields may have changed after the last valid computation.
            if (!IsValidDate(Year, Month, Day))
            {
                return false;
            }
            
            // The country comes from the default thread culture's LCID, or the current culture's
            // when no default is set. This throws if the culture is neutral.
            System.Globalization.RegionInfo regionInfo = new System.Globalization.RegionInfo(
                (System.Globalization.CultureInfo.DefaultThreadCurrentCulture ?? System.Globalization.CultureInfo.CurrentCulture).LCID);

            // The date is sent zero-padded as year-month-day, so day 7, month 3, year 2001 becomes
            // 2001-03-07.
            ValidateDateOfBirthRequestDTO validateDateOfBirthRequest = new ValidateDateOfBirthRequestDTO
            {
                dob = $"{Year:0000}-{Month:00}-{Day:00}",
                country_id = regionInfo.Name
            };

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, "Requesting date of birth validation...");
            ServiceResponse<ValidateDateOfBirthResponseDTO, ValidateDateOfBirthRequest.ValidateDateOfBirthError> serviceResponse =
                await DorvoliaService.Instance.ValidateDateOfBirth(validateDateOfBirthRequest);

            // A network failure shows the localized network message and does not continue.
            if (serviceResponse.IsNetworkError)
            {
                EnableError(_networkErrorText.Text);
                return false;
            }
            
            if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to validate the date of birth: {serviceResponse.FunctionalErrorCode}");

                // An age rejection gets the localized ineligibility message. Any other functional
                // error shows the reason text returned by the service as it is.
                if (serviceResponse.FunctionalErrorCode == ValidateDateOfBirthRequest.ValidateDateOfBirthError.MIN_AGE)
                {
                    EnableError(_notEligibleString.Text);
                }
                else
                {
                    EnableError(serviceResponse.Response.Reason);
                }

                return false;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, "Date of birth validated.");
            DisableError();
            return true;
        }

        private void SetFieldsFromDate(DateTime date)
        {
            // Uses the non-notifying setter, so filling the fields raises none of their
            // value-changed events.
            _dayInputField.SetTextWithoutNotify($"{_currentDateOfBirth.Day}");
            _monthInputField.SetTextWithoutNotify($"{_currentDateOfBirth.Month}");
            _yearInputField.SetTextWithoutNotify($"{_currentDateOfBirth.Year}");
        }

        private void EnableInvalidFormatDate(bool enable)
        {
            EnableError(_invalidDateFormatString.Text, enable);
        }

        /// <summary>
        /// Writes the text even when enable is false, so hiding the label also replaces its content
        /// with the given message.
        /// </summary>
        private void EnableError(string error, bool enable = true)
        {
            _errorText.text = error;
            _errorText.enabled = enable;
        }

        private void DisableError()
        {
            _errorText.enabled = false;
        }

        /// <summary>
        /// Relies on the DateTime constructor to reject out-of-range parts, such as -1 from
        /// unparsable fields, day 30 in February, or 29 February in a non-leap year. The
        /// constructed value itself is discarded.
        /// </summary>
        private bool IsValidDate(int year, int month, int day)
        {
            try
            {
                var currentDate = new DateTime(year, month, day);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after every field edit. It stores the date and enables continue only when all three
        /// fields form a valid date; otherwise it shows the format error and disables continue.
        /// </summary>
        private void ComputeDateFromFields()
        {
            if (IsValidDate(Year, Month, Day))
            {
                _currentDateOfBirth = new DateTime(Year, Month, Day);

                EnableInvalidFormatDate(false);
                SetDisableContinueButton(false);
            }
            else
            {
                EnableInvalidFormatDate(true);
                SetDisableContinueButton(true);
            }
        }

        /// <summary>
        /// Steps the day down one at a time until the date becomes valid: day 31 with month 2 and
        /// year 2023 goes to 30, then 29, then stops at 28. The floor of 27 keeps the loop finite,
        /// since every real month has at least 28 days. When the year or month is itself invalid,
        /// the day stops at 27 and ComputeDateFromFields then reports the format error.
        /// </summary>
        private void ReduceDayFieldToMatchValidDate()
        {
            int day = Day;
            while (day > 27 && !IsValidDate(Year, Month, day))
            {
                --day;
                _dayInputField.SetTextWithoutNotify($"{day}");
            }
        }

        private void OnDayEditEnded(string inputValue)
        {
            ComputeDateFromFields();
        }

        /// <summary>
        /// A month or year change can make the existing day too large, so the day is trimmed before
        /// the date is recomputed. A day edit only recomputes.
        /// </summary>
        private void OnMonthEditEnded(string inputValue)
        {
            ReduceDayFieldToMatchValidDate();
            ComputeDateFromFields();
        }

        private void OnYearEditEnded(string inputValue)
        {
            ReduceDayFieldToMatchValidDate();
            ComputeDateFromFields();
        }
    }
}
