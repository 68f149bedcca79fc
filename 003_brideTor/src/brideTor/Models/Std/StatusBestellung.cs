/*
 * Order status codes as integers, rising from NEU through IN_BEARBEITUNG to ABGESCHLOSSEN.
 */
using Dapper;
using System.Security.Cryptography;

namespace brideTor.Models.Std
{
	public static class StatusBestellung
	{
		public const int NEU = 0;
		public const int IN_BEARBEITUNG = 1000;
		public const int ABGESCHLOSSEN = 99999;
	}
}
