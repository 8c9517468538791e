/*
 * Status codes for imaging and testing events such as device hangs, power cycles, error actions,
 * jumps and pass completion. Every member has an explicit value from 0 to 24, so casting to int
 * gives the listed number regardless of member order.
 */
namespace Common
{
	public enum IntermediateType
	{
		/// <summary>
		/// None is 0, the value of an enum field that was never set.
		/// </summary>
		None                               = 0,
		DeviceHangs                        = 1,
		PowerCycle                         = 2,
		PowerCycleAfterErrors              = 3,
		MaxPowerCyclesWereMade             = 4,
		WaitingReady                       = 5,
		StopProcess                        = 6,
		DiskPoweredOff                     = 7,
		TooManyConsecutiveErrors           = 8,
		ReadWithReadLong                   = 9,
		PassCompleted                      = 10,
		HashingStoppedOnFirstBad           = 11,
		UnlockedUntilPowerCycle            = 12,
		HpaSetUntilPowerCycle              = 13,
		ActionOnErrorsTerminateImaging     = 14,
		ActionOnErrorsResetDevice          = 15,
		ActionOnErrorsChangeImagingDirection = 16,
		ReadError                          = 17,
		ManualJump                         = 18,
		ConnectionLost                     = 19,
		BitLockedSector                    = 20,
		FileVaultedSector                  = 21,
		DeviceNotAttached                  = 22,
		TestJump                           = 23,
		TestPassCompleted                  = 24
	}
}
