/*
 * Works out a card's top-left corner inside an area, either centred or beside a target with Gap
 * between them. Fit keeps it Margin from the left and top edges, and from the right and bottom
 * edges while the card fits.
 */
namespace AppAnimation2d.Core.Tour
{
    /// <summary>解説のカードを置く場所(画面の左上の座標)。</summary>
    public static class TourPlacement
    {
        // 指すところやへりからのあけ。
        private const double Gap = 16, Margin = 12;

        /// <summary>カードを画面のまん中に置く。</summary>
        public static TourBox Center(double cardW, double cardH, double areaW, double areaH)
            => Fit((areaW - cardW) / 2, (areaH - cardH) / 2, cardW, cardH, areaW, areaH);

        /// <summary>カードを指すところのすぐそばに置く。右→左→下→上の順に置き、置ける場所がなければ右下へ重ねて置く。</summary>
        public static TourBox Beside(TourBox target, double cardW, double cardH, double areaW, double areaH)
        {
            double cx = target.X + (target.W - cardW) / 2, cy = target.Y + (target.H - cardH) / 2;
            // A side is chosen only if the card plus Gap and Margin fits. With target.Right 700,
            // card width 300 and area width 1024, 700 + 16 + 300 + 12 = 1028 exceeds 1024, so the
            // left side is tried next.
            if (target.Right + Gap + cardW + Margin <= areaW)
                return Fit(target.Right + Gap, cy, cardW, cardH, areaW, areaH);
            if (target.X - Gap - cardW - Margin >= 0)
                return Fit(target.X - Gap - cardW, cy, cardW, cardH, areaW, areaH);
            if (target.Bottom + Gap + cardH + Margin <= areaH)
                return Fit(cx, target.Bottom + Gap, cardW, cardH, areaW, areaH);
            if (target.Y - Gap - cardH - Margin >= 0)
                return Fit(cx, target.Y - Gap - cardH, cardW, cardH, areaW, areaH);
            return Fit(target.Right - cardW - Gap, target.Bottom - cardH - Gap, cardW, cardH, areaW, areaH);
        }

        /// <summary>
        /// If the card is wider or taller than the area less both margins, Max keeps the upper
        /// bound at Margin, so Clamp gets min ≤ max and the card is pinned at Margin.
        /// </summary>
        private static TourBox Fit(double x, double y, double w, double h, double areaW, double areaH)
            => new(System.Math.Clamp(x, Margin, System.Math.Max(Margin, areaW - w - Margin)),
                   System.Math.Clamp(y, Margin, System.Math.Max(Margin, areaH - h - Margin)), w, h);
    }
}
