using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols;
using System;
using System.Text;
using EcoUpdater.Helpers.Extensions;
using Belretix.TransmissionProtocols.EcoProtocol;

namespace EcoUpdater.Model
{
    /// <summary>
    /// Model przechowujący sparsowany kod oraz szczegóły błędu
    /// </summary>
    class ErrorDetails4P
    {
        /// <summary>
        /// Kod błędu
        /// </summary>
        public byte ErrorCode { get; private set; }
        /// <summary>
        /// Szczegóły błędu
        /// </summary>
        public string ErrorDetails { get; private set; }

        /// <summary>
        /// Status transferu danych
        /// </summary>
        public Transfer4pStatus TransferStatus { get; private set; }

        /// <summary>
        /// Konstruktor w przypadku statusu
        /// </summary>
        /// <param name="transferStatus"></param>
        public ErrorDetails4P(Transfer4pStatus transferStatus)
        {
            // Status-only errors carry no detail text, so ErrorDetails stays null and ToString
            // prints nothing after the separator.
            TransferStatus = transferStatus;

            // NoResponse and Timeout share code 4; any status other than these and InvalidCrc
            // leaves ErrorCode at 0.
            if ((transferStatus == Transfer4pStatus.NoResponse) || (transferStatus == Transfer4pStatus.Timeout))
            {
                ErrorCode = (byte)ErrosCode4PEnum.Timeout;
            }

            if (transferStatus == Transfer4pStatus.InvalidCrc)
            {
                ErrorCode = (byte)ErrosCode4PEnum.InvalidFileCrc;
            }
            
        }

        /// <summary>
        /// Konstruktor przy przekazaniu kodu
        /// </summary>
        /// <param name="transferStatus"></param>
        /// <param name="responseFrame"></param>
        public ErrorDetails4P(Transfer4pStatus transferStatus, IFrame responseFrame)
        {
            TransferStatus = transferStatus;
            // The response frame must hold at least three data bytes: the code, then two detail
            // bytes shown as hex, e.g. "0A, FF".
            ErrorCode = responseFrame.Data[0];
            ErrorDetails = $"{responseFrame.Data[1]:X2}, {responseFrame.Data[2]:X2}";
        }

        /// <summary>
        /// Konstruktor przy przekazaniu kodu
        /// </summary>
        /// <param name="responseFrame"></param>
        public ErrorDetails4P(IFrame responseFrame)
        {
            // Same layout as the two-argument constructor, but TransferStatus keeps its default,
            // TransferStarted.
            ErrorCode = responseFrame.Data[0];
            ErrorDetails = $"{responseFrame.Data[1]:X2}, {responseFrame.Data[2]:X2}";
        }

        public override string ToString()
        {
            // If the code has no matching enum member, TryParse leaves the default member, so its
            // display text is shown instead of the raw number.
            Enum.TryParse(ErrorCode.ToString(), out ErrosCode4PEnum errosCode4PEnum);

            var output = new StringBuilder();
            output.Append(errosCode4PEnum.DisplayText());
            output.Append(": ");
            output.Append(ErrorDetails);

            return output.ToString();
        }

    }
}
