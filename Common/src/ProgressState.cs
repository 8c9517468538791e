/*
 * Tracks a long operation's progress on a 0–100 scale, where nested slices each count their own
 * 0–100 against a share of their parent's budget. A root state writes its progress straight to the
 * operation, while a slice converts its steps into parent units and calls the parent's
 * AddProgress, so updates chain up to the root.
 */
using System;

namespace Common;

public class ProgressState {
	public const int MAX_PROGRESS = 100;
	
	private readonly ILongOperationThread __LongOperation;
	private readonly ProgressState? __BaseProgressState;
	private int __Progress;
	private int __AvailableProgress;
	private int __LastUpdatedProgress;

	private ProgressState(ILongOperationThread longOp, int availableProgress, ProgressState? baseProgressState) {
		__LongOperation = longOp;
		__Progress = 0;
		__AvailableProgress = availableProgress;
		__BaseProgressState = baseProgressState;
		__LastUpdatedProgress = 0;
	}

	private ProgressState(ProgressState baseProgressState, int availableProgress) : this(baseProgressState.__LongOperation, availableProgress, baseProgressState) {
	}
	
	public ProgressState(ILongOperationThread longOp) : this(longOp, MAX_PROGRESS, null) {
	}

	public int AvailableProgress => __AvailableProgress;
	
	public ProgressState GetProgressSlice(int progressAmount) {
		return new ProgressState(this,progressAmount);
	}
	
	public void AddProgress(int progessToAdd) {
		if (progessToAdd<=0 || __Progress>=MAX_PROGRESS) return;
		__Progress += progessToAdd;
		if (__Progress > MAX_PROGRESS) __Progress = MAX_PROGRESS;
		if (__BaseProgressState is null) __LongOperation.Progress = __Progress;
		else {
			var totalCountLeft = MAX_PROGRESS - __LastUpdatedProgress;
			var myCountDoneNow = __Progress - __LastUpdatedProgress;
			// For a slice of 20 going from 0 to 10, round(20*10/100) gives 2, leaving 18; then
			// going from 10 to 20, round(18*10/90) gives 2.
			var amountToRelease = (int)Math.Round((double)(__AvailableProgress * myCountDoneNow) / (double)totalCountLeft);
			// When rounding yields zero, __LastUpdatedProgress stays put, so small steps add up
			// until they release a unit.
			if (amountToRelease>0) {
				__LastUpdatedProgress = __Progress;
				__AvailableProgress -= amountToRelease;
				__BaseProgressState?.AddProgress(amountToRelease);
			}
		}
	}
	
	public void UpdateDescription(string newDescription) {
		__LongOperation.UpdateDescription(newDescription);
	}
	
	public void SetProgress(int progress) {
		// Only moves forward; lower or equal values are ignored.
		if (progress > __Progress) AddProgress(progress - __Progress);
	}
}
