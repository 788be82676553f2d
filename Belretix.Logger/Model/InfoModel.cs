/*
 * Holds one shown message with its severity, stamped with the local time at construction.
 */
using System;
using Belretix.Logger.Enums;

namespace Belretix.Logger.Model {
	public class InfoModel {
		public string      Message { get; set; }
		public DateTime    Date    { get; set; }
		public InfoTypeEnum Type { get; set; }

		public InfoModel(string message, InfoTypeEnum type) {
			Date    = DateTime.Now;
			Message = message;
			Type    = type;
		}
	}
}
