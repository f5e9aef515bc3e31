namespace SFP200_Simpleflash {
	/// <summary>
	/// A calibration value is a fraction in fixed point: the raw value max stands for 100 %.
	/// </summary>
	public static class CalValType_Float {
		public const int max = int.MaxValue;
	}
}
