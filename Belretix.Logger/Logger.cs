/*
 * Sends each message both to an NLog logger and, as an InfoModel, through the Caliburn.Micro event
 * aggregator on the UI thread, so one call both records and shows it. For an exception, the full
 * exception is logged and only its Message is shown.
 */
using System;
using Caliburn.Micro;
using NLog;
using Belretix.Logger.Enums;
using Belretix.Logger.Model;

namespace Belretix.Logger {
	public class Logger : ILogger {
		private readonly IEventAggregator _eventAggregator;
		private readonly NLog.Logger      _logger;

		public Logger(Type type, IEventAggregator eventAggregator) {
			_eventAggregator = eventAggregator;
			// A null type falls back to the current class's logger instead of failing on
			// type.Name.
			_logger = type == null ? NLog.LogManager.GetCurrentClassLogger() : NLog.LogManager.GetLogger(type.Name);
			_eventAggregator.Subscribe(this);
		}

		public void Error(Exception exception) {
			_logger.Error(exception, exception.Message);
			DisplayMessage(exception.Message, InfoTypeEnum.Error);
		}

		public void Warn(string message, params object[] args) {
			// The args are used only in the log; the shown text is the raw template.
			_logger.Warn(message, args);
			DisplayMessage(message, InfoTypeEnum.Warning);
		}

		public void Warn(Exception exception) {
			_logger.Warn(exception, exception.Message);
			DisplayMessage(exception.Message, InfoTypeEnum.Warning);
		}

		public void Info(string message, params object[] args) {
			_logger.Info(message, args);
			DisplayMessage(message, InfoTypeEnum.Info);
		}

		/// <summary>
		/// Only shows the message, at Info level, and writes nothing to the log.
		/// </summary>
		public void DisplayMessage(string message) {
			InfoModel infoModel = new InfoModel(message, InfoTypeEnum.Info);
			_eventAggregator.PublishOnUIThread(infoModel);
		}

		public void DisplayMessage(string message, InfoTypeEnum type) {
			InfoModel infoModel = new InfoModel(message, type);
			_eventAggregator.PublishOnUIThread(infoModel);
		}
	}
}
