/*
 * Serializable parameter block for a time-attack game mode module, holding three localized
 * messages for upload success, upload error and the not-connected case, each exposed through a
 * read-only property.
 */
using System;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    [Serializable]
    [Drasario.Common.UseVisualElements]
    public class TimeAttackModuleParameters : Core.Game.IGameModeModuleParameters
    {
        [SerializeField]
        private LocalizedString _uploadSucessMessage;
        public LocalizedString UploadSucessMessage => _uploadSucessMessage;

        [SerializeField]
        private LocalizedString _uploadErrorMessage;
        public LocalizedString UploadErrorMessage => _uploadErrorMessage;

        [SerializeField]
        private LocalizedString _notConnectedMessage;
        public LocalizedString NotConnectedMessage => _notConnectedMessage;
    }
}
