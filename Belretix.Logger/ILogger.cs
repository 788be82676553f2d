/*
 * Logging contract: errors and warnings from exceptions, warning and info messages with arguments,
 * and user-facing messages with an optional type.
 */
using System;
using Belretix.Logger.Enums;

namespace Belretix.Logger {
	public interface ILogger {
		void Error(Exception exception);
		void Warn(string message, params object[] args);
		void Warn(Exception exception);
		void Info(string message, params object[] args);
		void DisplayMessage(string message);
		void DisplayMessage(string message, InfoTypeEnum type);
	}
}
