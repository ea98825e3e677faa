/*
 * Names unsigned command codes: 161 to 165 in sequence, then 240 and 224.
 */
using System;

namespace ObreLin.Device.v1
{
	[Serializable]
	public enum EGtFlashCmd : uint
	{
		Timing = 161,
		SwitchSecurity,
		SetPassword,
		SetFrequency,
		RestoreFactorySetting,
		SleepAlgorithmDescript = 240,
		TricklePower = 224
	}
}
