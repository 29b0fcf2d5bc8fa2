/*
 * Holds the geometry and state for a camera capture and crop flow, and formats flat JSON objects.
 * AufnahmeAktPara stores the preview, reference, screen and still sizes and derives scale factors
 * and screen padding from them. SetSizes must run before SetStillSize because the reference size
 * is a divisor there, and SetStillSizeAktImage must run before SetAktWindowSize. CutRauteOptimizer
 * keeps the last five detected quadrilaterals and checks them for stability, perspective and size
 * against thresholds on the app-wide AufnahmeAktPara instance, which yields a draw-or-trigger
 * status. GetOptimalRect later picks between a stored quadrilateral and the one found on the
 * still, after scaling both.
 */
using System;

namespace LibFunctions
{
	public class AufnahmeAktPara
	{
		/// <summary>
		/// AddRaute writes these values into the static rectangleStatus to report why the current
		/// quadrilateral passed or failed.
		/// </summary>
		public enum RectangleStatus
		{
			reset,
			zuKlein,
			Perspektive,
			passt,
			Wackelt,
			zuDicht,
		};

		/// <summary>
		/// The declaration order matters because SetStatus compares these values with &lt; and
		/// &gt;, so everything after Ausloesen forms a protected later stage.
		/// </summary>
		public enum AufnahmeStatus
		{
			ungueltig,
			Zeichnen,
			zuKlein,
			perspektive,
			naechterLoestAus,
			Ausloesen,
			TakePicture,
			PictureStored
		};

		public System.Drawing.Size mPreviewSize;
		/// <summary>
		/// AddRaute uses this as the reference size for edge lengths, and SetSizes and SetStillSize
		/// divide by it.
		/// </summary>
		public System.Drawing.Size mCalcClipingImageSize;
		public System.Drawing.Size mScreenSize;
		public System.Drawing.Size mStillSize;

		/// <summary>
		/// When this is set, SetStillSizeAktImage stores the still with width and height exchanged,
		/// and SetAktWindowSize fits it in that rotated orientation.
		/// </summary>
		public bool mSwappedDimensions;


		public enum ClipingCalcStatus
		{
			waiting,
			running,
			ready,
			abort
		}


		public System.Drawing.Size mAspectRatio;
		/// <summary>
		/// AddRaute accepts an opposite-edge ratio only inside the open interval (r, 2 − r); with
		/// 0.7 that is 0.7 to 1.3.
		/// </summary>
		public double maxCompareWidthRatio = 0.7;
		public double maxCompareHeightRatio = 0.7;

		public double minWidthRatio = 0.7;
		public double minHeightRatio = 0.7;

		/// <summary>
		/// An edge must reach at least this fraction of the matching reference dimension, for
		/// example 0.75 × 480 = 360.
		/// </summary>
		public double minWidthFaktor = 0.75;
		public double minHeightFaktor = 0.75;

		/// <summary>
		/// An edge that reaches this fraction of the reference dimension (1.0 means the full
		/// dimension) makes AddRaute report zuDicht.
		/// </summary>
		public double maxWidthFaktor = 1.0;
		public double maxHeightFaktor = 1.0;

		/// <summary>
		/// SetSizes sets these, and SetStillSize divides them by the still-to-reference ratio.
		/// </summary>
		public float xFaktor = 1;
		public float yFaktor = 1;

		public float xFaktorStill = 1;
		public float yFaktorStill = 1;

		public float xFaktorImage = 1;
		public float yFaktorImage = 1;

		public float yFaktorImageOnly = 1;
		public float xFaktorImageOnly = 1;

		/// <summary>
		/// This is the ratio of the delivered still size to the original size, set by
		/// SetStillSizeAktImage and multiplied into the edit scales.
		/// </summary>
		public float xFaktorDLLScaling = 1;
		public float yFaktorDLLScaling = 1;

		public bool scanStapel = false;

		/// <summary>
		/// SetAktWindowSize computes these as the margins that centre the fitted still in the
		/// window.
		/// </summary>
		public int ScreenPaddingHeight = 0;
		public int ScreenPaddingWidth = 0;

		public float xScaleForEdit = 1;
		public float yScaleForEdit = 1;

		public AufnahmeAktPara()
		{
			clipingCalcStatus = ClipingCalcStatus.waiting;
		}

		public ClipingCalcStatus clipingCalcStatus { get; set; }
		/// <summary>
		/// This property is static and shared by all instances; its value persisting between
		/// AddRaute calls is what lets AddRaute require a second passing frame before triggering.
		/// </summary>
		public static RectangleStatus rectangleStatus { get; set; }

		protected AufnahmeStatus mAktStatus;

		public AufnahmeStatus GetStatus()
		{
			return mAktStatus;
		}

		/// <summary>
		/// Once the status is past Ausloesen, a request for any state up to Ausloesen other than
		/// ungueltig is ignored and the current status is returned. For example, from TakePicture a
		/// request for Zeichnen keeps TakePicture, while PictureStored or ungueltig is accepted.
		/// </summary>
		public AufnahmeStatus SetStatus(AufnahmeStatus Status)
		{
			if (mAktStatus > AufnahmeStatus.Ausloesen)
			{
				if (Status != AufnahmeStatus.ungueltig)
				{
					if (Status <= AufnahmeStatus.Ausloesen)
					{
						return mAktStatus;
					}
				}
			}
			return mAktStatus = Status;
		}


		/// <summary>
		/// A zero reference size gives float infinity or NaN here rather than an exception.
		/// Example: a still width of 3000 over a reference width of 600 gives xFaktorImage 5, and
		/// with xFaktor 2 that makes xFaktorStill 0.4.
		/// </summary>
		public void SetStillSize(int Width, int Height)
		{
		    xFaktorDLLScaling = 1;
		    yFaktorDLLScaling = 1;
		    mStillSize = new System.Drawing.Size(Width, Height);
			xFaktorImage = (float)mStillSize.Width / mCalcClipingImageSize.Width;
			yFaktorImage = (float)mStillSize.Height / mCalcClipingImageSize.Height;

			xFaktorStill = xFaktor / xFaktorImage;
			yFaktorStill = yFaktor / yFaktorImage;

			Tracer.Info(string.Format("SetStillSize  {0}:{1}  xFaktorImage:{2}, yFaktorImage:{3}, xFaktorStill {4}, yFaktorStill:{5}", Width, Height, xFaktorImage , yFaktorImage, xFaktorStill, yFaktorStill));
		}

	    /// <summary>
	    /// Both branches compute the scaling from the unswapped Width and Height; only the stored
	    /// still size differs. A zero original dimension leaves both factors at 1. Example: Width
	    /// 2000 with nOrgWidth 4000 gives 0.5.
	    /// </summary>
	    public void SetStillSizeAktImage(int Width, int Height, int nOrgWidth, int nOrgHeight)
	    {
            xFaktorDLLScaling = 1;
	        yFaktorDLLScaling = 1;

			if (mSwappedDimensions)
	        {
	            mStillSize.Width = Height;
	            mStillSize.Height = Width;
                if (nOrgWidth != 0 && nOrgHeight != 0)
                {
                    xFaktorDLLScaling = (float) Width / nOrgWidth;
                    yFaktorDLLScaling = (float) Height / nOrgHeight;
                }
            }
	        else
	        {
	            mStillSize.Width = Width;
	            mStillSize.Height = Height;
	            if (nOrgWidth != 0 && nOrgHeight != 0)
	            {
	                xFaktorDLLScaling = (float) Width / nOrgWidth;
	                yFaktorDLLScaling = (float) Height / nOrgHeight;
				}
	        }

		}

	    /// <summary>
	    /// Fits the still into the window while keeping its aspect ratio, puts half of the leftover
	    /// space on each side, and sets the edit scales. With no still size it returns after only
	    /// resetting the paddings, so the scales keep their old values.
	    /// </summary>
	    public void SetAktWindowSize(int Width, int Height)
	    {
	        ScreenPaddingHeight = 0;
	        ScreenPaddingWidth = 0;

          
            if (mStillSize.Width == 0 || mStillSize.Height == 0)
	            return;

	        // In the rotated case the still's width maps to the window height. Example: a still of
	        // 4000×3000 in a 1000×800 window gives nFaktor 0.2 and nCalcHeight 600 ≤ 1000. That
	        // sets ScreenPaddingWidth 200 and both scales to 0.2 times the DLL factor.
	        if (mSwappedDimensions)
	        {
	            float nFaktor = (float) Height/mStillSize.Width; 
	            int nCalcHeight = (int)((float)mStillSize.Height* nFaktor);
	            if (nCalcHeight <= Width)
	            {
	                ScreenPaddingWidth = (Width - nCalcHeight)/2;
	                xScaleForEdit = (float) (nCalcHeight) / mStillSize.Height * xFaktorDLLScaling;
                    yScaleForEdit = ((float) (Height) / mStillSize.Width) * yFaktorDLLScaling;
                    Tracer.Info(string.Format("SetAktWindowSize mSwappedDimensions nCalcHeight <= Width Width:{0}, Height:{1}, ImageWidth:{2}, ImageHeight:{3}, ScreenPaddingWidth:{4}, ScreenPaddingHeight:{5}, xScaleForEdit:{6}, yScaleForEdit:{7}", Width, Height, mStillSize.Width, mStillSize.Height, ScreenPaddingWidth, ScreenPaddingHeight, xScaleForEdit, yScaleForEdit));
                    return;
                }
	            else
	            {
	                // Here the window width limits the fit. Padding is set only if the scaled
	                // extent fits the height, and control falls through to the final trace.
	                float nFaktor2 = (float) Width/mStillSize.Height; 
	                int nCalcHeight2 = (int)((float)mStillSize.Width* nFaktor2);
	                xScaleForEdit = (float) (Width) / mStillSize.Height * xFaktorDLLScaling;
                    yScaleForEdit = ((float) (nCalcHeight2) / mStillSize.Width) * yFaktorDLLScaling;
                    if (nCalcHeight2 <= Height)
	                {
	                    ScreenPaddingHeight = (Height - nCalcHeight2)/2;
	                }
	            }
	        }
	        else
	        {
	            // Example: a still of 4000×3000 in a 1000×1000 window gives nFaktor 0.25 and
	            // nCalcHeight 750. That sets ScreenPaddingHeight 125 and both scales to 0.25.
	            float nFaktor = (float) Width/mStillSize.Width;
	            int nCalcHeight = (int) ((float)mStillSize.Height * nFaktor);

	            if (nCalcHeight <= Height)
	            {
	                ScreenPaddingHeight = (Height - nCalcHeight)/2;
                    xScaleForEdit = (float)(nCalcHeight) / mStillSize.Height * xFaktorDLLScaling;
                    yScaleForEdit = ((float)(Width) / mStillSize.Width) * yFaktorDLLScaling;
                    Tracer.Info(string.Format("SetAktWindowSize nCalcHeight <= Height Width:{0}, Height:{1}, ImageWidth:{2}, ImageHeight:{3}, ScreenPaddingWidth:{4}, ScreenPaddingHeight:{5}, xScaleForEdit:{6}, yScaleForEdit:{7}", Width, Height, mStillSize.Width, mStillSize.Height, ScreenPaddingWidth, ScreenPaddingHeight, xScaleForEdit, yScaleForEdit));
                    return;
                }
	            else
	            {
	                // The scaled height exceeded the window, so the fit is by height and any
	                // leftover width becomes side padding.
	                float nFaktor2 = (float) Height / mStillSize.Height;
	                int nCalcHeight2 = (int)((float)mStillSize.Width * nFaktor2);
	                xScaleForEdit = ((float) (nCalcHeight2) / mStillSize.Width) * xFaktorDLLScaling;
	                yScaleForEdit = (float) (Height) / mStillSize.Height * yFaktorDLLScaling;
	                if (nCalcHeight2 <= Width)
	                {
	                    ScreenPaddingWidth = (Width - nCalcHeight2)/2;
	                }
	            }
	        }

            // Only the height-limited and width-limited fallback branches reach this trace,
            // because the first-fit branches return after their own trace.
            Tracer.Info(string.Format("SetAktWindowSize mSwappedDimensions:{0}, Width:{1}, Height:{2}, ImageWidth:{3}, ImageHeight:{4}, ScreenPaddingWidth:{5}, ScreenPaddingHeight:{6}, xScaleForEdit:{7}, yScaleForEdit:{8}", mSwappedDimensions, Width, Height, mStillSize.Width, mStillSize.Height, ScreenPaddingWidth, ScreenPaddingHeight, xScaleForEdit, yScaleForEdit));

        }

		/// <summary>
		/// Example: a 640×480 preview gives a ratio of 0.75. With screen width 1080 and a 640×480
		/// reference, yFaktor = (1080 / 0.75) / 640 = 2.25 and xFaktor = 1080 / 480 = 2.25. Zero
		/// sizes give float infinity or NaN, not an exception.
		/// </summary>
		public void SetSizes(System.Drawing.Size CalcClipingImageSize, System.Drawing.Size PreviewSize, System.Drawing.Size ScreenSize)
		{
            Tracer.Info(string.Format("SetSizes CalcClipingImageSize {0}:{1}  PreviewSize {2}:{3}, ScreenSize {4}:{5}", CalcClipingImageSize.Width, CalcClipingImageSize.Height, PreviewSize.Width, PreviewSize.Height, ScreenSize.Width, ScreenSize.Height));
			mCalcClipingImageSize = CalcClipingImageSize;

			mPreviewSize = PreviewSize;
			mScreenSize = ScreenSize;

			float dPreviewFormatVerhealtnis = (float)mPreviewSize.Height / mPreviewSize.Width;

			yFaktor = (mScreenSize.Width / dPreviewFormatVerhealtnis )/ mCalcClipingImageSize.Width;
			xFaktor = (float)mScreenSize.Width / mCalcClipingImageSize.Height;

			Tracer.Info(string.Format("SetSizes Faktor {0}:{1}  dPreviewFormatVerhealtnis {2}", xFaktor, yFaktor, dPreviewFormatVerhealtnis));
			yFaktorImageOnly = (float)mPreviewSize.Height / mCalcClipingImageSize.Height;
			xFaktorImageOnly = (float)mPreviewSize.Width / mCalcClipingImageSize.Width;

			Tracer.Info(string.Format("ImageReader Faktor {0}:{1} FaktorImageOnly {2}:{3}", xFaktor, yFaktor, xFaktorImageOnly, yFaktorImageOnly));
		}

	}

	/// <summary>
	/// Stores four corners; AddRaute treats 0→1 as top, 1→2 as left, 2→3 as bottom and 3→0 as
	/// right.
	/// </summary>
	public class CutRaute
	{
		public System.Drawing.Point[] ap = new System.Drawing.Point[4];


		public CutRaute()
		{

		}

		/// <summary>
		/// Only the first two corners are checked, so a quadrilateral whose corners 0 and 1 are
		/// both at (0,0) counts as empty.
		/// </summary>
		public bool IsEmpty()
		{
			return (ap[0].IsEmpty && ap[1].IsEmpty);
		}

		public void Clear()
		{
			ap[0] = System.Drawing.Point.Empty;
			ap[1] = System.Drawing.Point.Empty;
			ap[2] = System.Drawing.Point.Empty;
			ap[3] = System.Drawing.Point.Empty;
		}

		/// <summary>
		/// Point is a struct, so the corners are copied by value and later changes to Other do not
		/// affect this copy.
		/// </summary>
		public CutRaute(CutRaute Other)
		{
			if (Other == null)
			{
				Tracer.Error("CutRaute Other == null");
				ap[0] = System.Drawing.Point.Empty;
				ap[1] = System.Drawing.Point.Empty;
				ap[2] = System.Drawing.Point.Empty;
				ap[3] = System.Drawing.Point.Empty;
				return;
			}
			ap[0] = Other.ap[0];
			ap[1] = Other.ap[1];
			ap[2] = Other.ap[2];
			ap[3] = Other.ap[3];
		}
		/// <summary>
		/// Scales the corners in place and truncates toward zero, so a second call scales them
		/// again. Example: (100,50) with factors 2.5 and 2 becomes (250,100).
		/// </summary>
		public void Convert(float xFaktorImage, float yFaktorImage)
		{
			for (int i = 0; i < 4; i++)
			{
				ap[i].X = (int)(ap[i].X * xFaktorImage);
				ap[i].Y = (int)(ap[i].Y * yFaktorImage);
			}
		}

		public void Dump(string sInfo)
		{
			Tracer.Info(string.Format("Raute {0}  {1}:{2} {3}:{4} {5}:{6} {7}:{8} ",
				sInfo, ap[0].X, ap[0].Y, ap[1].X, ap[1].Y, ap[2].X, ap[2].Y, ap[3].X, ap[3].Y));
		}

	}

	public class CutRauteOptimizer
	{
		/// <summary>
		/// Counts the filled slots up to 5 and stays at 5 afterwards; slot 0 is the oldest entry
		/// and slot 4 the newest.
		/// </summary>
		protected int mEntrys;

		protected int nXAbw;
		protected int nYAbw;

		protected CutRaute[] aRauten = new CutRaute[5];

        public CutRauteOptimizer()
		{
			mEntrys = 0;
		}

		/// <summary>
		/// Empties the stored quadrilaterals in place without dropping them, so GetOptimalRect sees
		/// them as empty through IsEmpty until AddRaute refills slots from index 0.
		/// </summary>
		public void Clear()
		{
			for (int i = 0; i < 5; i++)
			{
				aRauten[i]?.Clear();
				if (aRauten[i] != null) aRauten[i].ap[0] = System.Drawing.Point.Empty;
			}
			mEntrys = 0;
		}


		/// <summary>
		/// Stores a copy of r, then runs checks that return early in this order: too few entries,
		/// shaking, too close, perspective, too small. If all pass, it needs the passt state from
		/// the previous call before it can return Ausloesen.
		/// </summary>
		public AufnahmeAktPara.AufnahmeStatus AddRaute(CutRaute r)
		{
			try
			{
				if (mEntrys < 5)
				{
					aRauten[mEntrys] = new CutRaute(r);
					mEntrys++;
				}
				else
				{
					// The window is full, so references shift down one slot, the oldest drops out,
					// and the new copy goes into slot 4.
					aRauten[0] = aRauten[1];
					aRauten[1] = aRauten[2];
					aRauten[2] = aRauten[3];
					aRauten[3] = aRauten[4];

					aRauten[4] = new CutRaute(r);
                }


				// The first four calls after construction or Clear return ungueltig and leave
				// rectangleStatus unchanged.
				if (mEntrys < 5)
				{
					Tracer.Info("CutRauteOptimizer nicht genuegend Eintraege nEntrys " + mEntrys);

					return AufnahmeAktPara.AufnahmeStatus.ungueltig;

				}

				// Compares the oldest and newest entry corner by corner; a move of more than 10
				// units on either axis, such as X 100 against 112, counts as Wackelt.
				for (int i = 0; i < 4; i++)
				{
					nXAbw = System.Math.Abs(aRauten[0].ap[i].X - aRauten[4].ap[i].X);
					nYAbw = System.Math.Abs(aRauten[0].ap[i].Y - aRauten[4].ap[i].Y);
					if (nXAbw > 10 || nYAbw > 10)
					{
						Tracer.Info(string.Format("CutRauteOptimizer wackelt nXAbw:{0} nYAbw:{1}", nXAbw, nYAbw));
						AufnahmeAktPara.rectangleStatus = AufnahmeAktPara.RectangleStatus.Wackelt;
						return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
					}
				}

				// Edge lengths are Euclidean distances between corners of the middle entry (slot
				// 2). For example, corners (0,0) and (300,0) give a top edge of 300.
				double nWidthTopEdge = System.Math.Sqrt(System.Math.Abs((System.Math.Pow((double)(aRauten[2].ap[0].X - aRauten[2].ap[1].X), 2) + System.Math.Pow((double)(aRauten[2].ap[0].Y - aRauten[2].ap[1].Y), 2))));
				double nHeightLeftEdge = System.Math.Sqrt(System.Math.Abs((System.Math.Pow((double)(aRauten[2].ap[1].X - aRauten[2].ap[2].X), 2) + System.Math.Pow((double)(aRauten[2].ap[1].Y - aRauten[2].ap[2].Y), 2))));
				double nWidthBottomEdge = System.Math.Sqrt(System.Math.Abs((System.Math.Pow((double)(aRauten[2].ap[2].X - aRauten[2].ap[3].X), 2) + System.Math.Pow((double)(aRauten[2].ap[2].Y - aRauten[2].ap[3].Y), 2))));
				double nHeightRightEdge = System.Math.Sqrt(System.Math.Abs((System.Math.Pow((double)(aRauten[2].ap[3].X - aRauten[2].ap[0].X), 2) + System.Math.Pow((double)(aRauten[2].ap[3].Y - aRauten[2].ap[0].Y), 2))));

				// Example: a left edge of 280 and a right edge of 300 give 0.933, inside (0.7,
				// 1.3). A zero divisor gives infinity or NaN, which fails the check.
				bool widthRatioFits = nHeightLeftEdge / nHeightRightEdge > CysaTia.App.imageManager.aufnahmeAktPara.maxCompareWidthRatio
                                       && nHeightLeftEdge / nHeightRightEdge < 2.0 - CysaTia.App.imageManager.aufnahmeAktPara.maxCompareWidthRatio;
				bool heightRatioFits = nWidthTopEdge / nWidthBottomEdge > CysaTia.App.imageManager.aufnahmeAktPara.maxCompareHeightRatio
                                        && nWidthTopEdge / nWidthBottomEdge < 2.0 - CysaTia.App.imageManager.aufnahmeAktPara.maxCompareHeightRatio;

				bool widthEnough = false;
				bool highEnough = false;
				// For a landscape reference the right edge is compared with the reference height
				// and the bottom edge with the width. For 640×480 at 0.75 that means at least 360
				// and 480.
				if (CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width > CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height)
				{
					widthEnough = System.Math.Abs(nHeightRightEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height * CysaTia.App.imageManager.aufnahmeAktPara.minWidthFaktor;
					highEnough = System.Math.Abs(nWidthBottomEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width * CysaTia.App.imageManager.aufnahmeAktPara.minHeightFaktor;
				}
				else
				{
					widthEnough = System.Math.Abs(nHeightRightEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width * CysaTia.App.imageManager.aufnahmeAktPara.minWidthFaktor;
					highEnough = System.Math.Abs(nWidthBottomEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height * CysaTia.App.imageManager.aufnahmeAktPara.minHeightFaktor;
				}

				bool tooHigh = false;
				bool tooWidth = false;
				if (CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width > CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height)
				{
					tooWidth = System.Math.Abs(nHeightLeftEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height * CysaTia.App.imageManager.aufnahmeAktPara.maxWidthFaktor;
					tooHigh = System.Math.Abs(nWidthTopEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width * CysaTia.App.imageManager.aufnahmeAktPara.maxHeightFaktor;
				}
				else
				{
					tooWidth = System.Math.Abs(nHeightLeftEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Width * CysaTia.App.imageManager.aufnahmeAktPara.maxWidthFaktor;
					tooHigh = System.Math.Abs(nWidthTopEdge) >= CysaTia.App.imageManager.aufnahmeAktPara.mCalcClipingImageSize.Height * CysaTia.App.imageManager.aufnahmeAktPara.maxHeightFaktor;
				}


				// The longer of the top and left edges forces its matching flag to true, so only
				// the other dimension is tested against its minimum.
				if (nWidthTopEdge >= nHeightLeftEdge)
					widthEnough = true;
				else
					highEnough = true;


				// Being too close returns ungueltig; perspective and size failures return Zeichnen
				// so that drawing continues.
				if (tooHigh | tooWidth)
				{
					Tracer.Info(string.Format("CutRauteOptimizer ungueltig tooWidth:{0} tooHigh:{1}", tooWidth, tooHigh));
					AufnahmeAktPara.rectangleStatus = AufnahmeAktPara.RectangleStatus.zuDicht;
					return AufnahmeAktPara.AufnahmeStatus.ungueltig;
				}

				if (!widthRatioFits | !heightRatioFits)
				{
					Tracer.Info(string.Format("CutRauteOptimizer Perspektive widthRatioFits:{0} heightRatioFits:{1}", widthRatioFits, heightRatioFits));
					AufnahmeAktPara.rectangleStatus = AufnahmeAktPara.RectangleStatus.Perspektive;
					return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
				}

				if (!widthEnough | !highEnough)
				{
					Tracer.Info(string.Format("CutRauteOptimizer zuKlein widthEnough:{0} highEnough:{1}", widthEnough, highEnough));
					AufnahmeAktPara.rectangleStatus = AufnahmeAktPara.RectangleStatus.zuKlein;
					return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
				}

				// The first passing call only switches to passt. Any failed check writes another
				// value, so triggering needs two passing calls without a failure between them.
				if (AufnahmeAktPara.rectangleStatus != AufnahmeAktPara.RectangleStatus.passt)
				{
					Tracer.Info(string.Format("CutRauteOptimizer passt rectangleStatus:{0}", AufnahmeAktPara.rectangleStatus));
					AufnahmeAktPara.rectangleStatus = AufnahmeAktPara.RectangleStatus.passt;
					return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
				}

				// The device configuration decides whether a stable, fitting quadrilateral
				// triggers automatically or keeps drawing.
				if (CysaTia.App.databaseManager.deviceConfig.bAutomatischAusloesen)
				{
					return AufnahmeAktPara.AufnahmeStatus.Ausloesen;
				}
				else
				{
					return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
				}

			}
			catch (Exception exception)
			{
				// Any exception is logged and treated like a normal drawing frame.
				Tracer.LogException("AufnahmeAktPara.AufnahmeStatus AddRaute failed", exception);
				return AufnahmeAktPara.AufnahmeStatus.Zeichnen;
			}
		}


		/// <summary>
		/// For gallery or PDF input it clears the passed quadrilateral so that no crop is made.
		/// Otherwise it compares against the newest non-empty stored entry, falling back from slot
		/// 4 down to slot 0. The returned object is either the passed one or a stored one, and both
		/// are scaled in place.
		/// </summary>
		public CutRaute GetOptimalRect(CutRaute raute, float xFaktorImage, float yFaktorImage, System.Drawing.Size imageSize, bool cutGallery, bool pdf)
		{
			if (cutGallery || pdf)
			{

				Tracer.Info(string.Format("CutRauteOptimizer GetOptimalRect clear raute do NO cut cutGallery{0}, pdf{1}", cutGallery, pdf));
				raute.Clear();
				return raute;
			}

			if (aRauten[4] == null || aRauten[4].IsEmpty())
			{
				Tracer.Info("CutRauteOptimizer GetOptimalRect aRauten[4] null or empty");
				if (aRauten[3] != null && !aRauten[3].IsEmpty())
				{
					Tracer.Info("CutRauteOptimizer GetOptimalRect compare with aRauten[3]");
					return CompareRaute(xFaktorImage, yFaktorImage, imageSize, aRauten[3], raute);
				}

				else if (aRauten[2] != null && !aRauten[2].IsEmpty())
				{
					Tracer.Info("CutRauteOptimizer GetOptimalRect compare with aRauten[2]");
					return CompareRaute(xFaktorImage, yFaktorImage, imageSize, aRauten[2], raute);
				}
				else if (aRauten[1] != null && !aRauten[1].IsEmpty())
				{
					Tracer.Info("CutRauteOptimizer GetOptimalRect compare with aRauten[1]");
					return CompareRaute(xFaktorImage, yFaktorImage, imageSize, aRauten[1], raute);
				}
				else if (aRauten[0] != null && !aRauten[0].IsEmpty())
				{
					Tracer.Info("CutRauteOptimizer GetOptimalRect compare with aRauten[0]");
					return CompareRaute(xFaktorImage, yFaktorImage, imageSize, aRauten[0], raute);
				}
				else
				{
					Tracer.Info("CutRauteOptimizer GetOptimalRect No Preview Raute found, clear raute and do NO Cut");
					raute.Clear();
					return raute;
				}
			}

			return CompareRaute(xFaktorImage, yFaktorImage, imageSize, aRauten[4], raute);
		}


		/// <summary>
		/// Both quadrilaterals are scaled in place, so calling again without a new AddRaute scales
		/// the stored entry twice. Any corner that differs by more than 10% of the image size
		/// selects the preview; for example, X 1000 against 1500 in a 4000-wide image gives 0.125.
		/// </summary>
		private CutRaute CompareRaute(float xFaktorImage, float yFaktorImage, System.Drawing.Size imageSize, CutRaute LivePreviewRaute, CutRaute StillImageRaute)
		{
			LivePreviewRaute.Convert(xFaktorImage, yFaktorImage);
			if (StillImageRaute.IsEmpty())
			{
				Tracer.Info("CutRauteOptimizer CompareRaute StillRect ist leer Vorschau Rect verwenden");
				return LivePreviewRaute;
			}

			StillImageRaute.Convert(xFaktorImage, yFaktorImage);
			for (int i = 0; i < 4; i++)
			{
				double nWidthRatioAbw = (double)System.Math.Abs(LivePreviewRaute.ap[i].X - StillImageRaute.ap[i].X) / imageSize.Width;
				double nHighRatioAbw = (double)System.Math.Abs(LivePreviewRaute.ap[i].Y - StillImageRaute.ap[i].Y) / imageSize.Height;

				if (nWidthRatioAbw > 0.1)
				{
					Tracer.Info(string.Format("CutRauteOptimizer CompareRaute Preview verwenden. Preview.X:{0}, Still.X:{1}, Abweichung:{2}", 
						LivePreviewRaute.ap[i].X, StillImageRaute.ap[i].X, (double)System.Math.Abs(LivePreviewRaute.ap[i].X - StillImageRaute.ap[i].X) / imageSize.Width));
					return LivePreviewRaute;
				}
				if (nHighRatioAbw > 0.1)
				{
					Tracer.Info(string.Format("CutRauteOptimizer CompareRaute Preview verwenden. Preview.Y:{0}, Still.Y:{1}, Abweichung:{2}", 
						LivePreviewRaute.ap[i].Y, StillImageRaute.ap[i].Y, (double)System.Math.Abs(LivePreviewRaute.ap[i].Y - StillImageRaute.ap[i].Y) / imageSize.Height));
					return LivePreviewRaute;
				}
			}

			Tracer.Info("CutRauteOptimizer CompareRaute StillRect verwenden");
			return StillImageRaute;
		}

	}


	/// <summary>
	/// Builds a one-level JSON object by string concatenation, inserting names and string values
	/// between quotes as given.
	/// </summary>
	public class JsonFormater
	{
		protected string sData;
		protected int nItemsEbene;

		protected bool bIsClosed;

		public JsonFormater()
		{
			sData = "{";
			nItemsEbene = 0;
			bIsClosed = false;
		}

		/// <summary>
		/// After Close, the next item starts a new object and discards the old text. The first item
		/// is preceded by a newline and later items by a comma and newline.
		/// </summary>
		protected void AddTrenner()
		{
			if (bIsClosed)
			{
				sData = "{";
				nItemsEbene = 0;
				bIsClosed = false;
			}

			else if (nItemsEbene > 0)
			{
				sData = sData + ",\n";
			}
			else
			{
				sData = sData + "\n";
			}
			nItemsEbene++;
		}

		public void Add(string sName, string sValue)
		{
			AddTrenner();
			sData = sData + string.Format("\"{0}\": \"{1}\"", sName, sValue);
		}

		public void AddDouble(string sName, double dValue)
		{
			AddTrenner();
			// Two decimals are kept, and a comma decimal separator from the current culture is
			// turned into a dot; for example, 3.14159 becomes 3.14.
			var sdValue = string.Format("{0:0.00}", dValue);
			sData = sData + string.Format("\"{0}\": {1}", sName, sdValue.Replace(',', '.'));
		}
		public void AddInt(string sName, int nValue)
		{
			AddTrenner();
			sData = sData + string.Format("\"{0}\": {1}", sName, nValue);
		}
		public void AddInt64(string sName, long nValue)
		{
			AddTrenner();
			sData = sData + string.Format("\"{0}\": {1}", sName, nValue);
		}


		/// <summary>
		/// Appends the closing brace only once, so repeated calls return the same text; with no
		/// items the result is "{", a newline and "}".
		/// </summary>
		public string Close()
		{

			if (!bIsClosed)
			{
				sData += "\n}";
				bIsClosed = true;
			}
			return sData;
		}



	}

}
