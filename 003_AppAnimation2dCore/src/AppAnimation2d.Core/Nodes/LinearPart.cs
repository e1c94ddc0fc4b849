using System.Numerics;
using AppAnimation2d.Core.Camera;
namespace AppAnimation2d.Core.Nodes;
/// <summary>평면 좌표변환의 선형 부분 2x2(M11,M12,M21,M22). 평행이동(M31,M32)은 따로 처리한다(요건서 6.2).
/// 선형 부분은 평행이동·원근과 같은 4x4 안에 합성되므로 노드 자신의 둘을 뺀 나머지 체인에서도 꺼낸다(요건서 12.5).
/// 원근이 실리면 이 2x2가 원금과 달라지는데, 이때의 평면 기울기(<see cref="Tilt"/>)도 함께 나온다.
/// 꺼낼 수 없을 때(<see cref="PlaneMatrix.KeepsPlane"/>)도 여기 값이 나올 수는 있지만 완료 기준 밖의 근사이며
/// 호출부는 의심이 가는 값을 조용히 내지 않고 에러로 삼는다(요건서 7.1·14.1).</summary>
public sealed record LinearPart(float M11, float M12, float M21, float M22, PlaneTilt? Tilt = null)
{
    /// <summary>
    /// Null means the linear part is the identity. The translation (M31, M32) never affects this
    /// test.
    /// </summary>
    public static LinearPart? Of(Matrix3x2 m)
        => m.M11 != 1 || m.M22 != 1 || m.M12 != 0 || m.M21 != 0 ? new LinearPart(m.M11, m.M12, m.M21, m.M22) : null;

    /// <summary>한 평면에 그대로 남는 원근이면 2x2뿐이고 기울기는 null이다. 원근이 실리면 원금과는 다른 2x2와
    /// 기울기가 같이 나온다(요건서 12.5). 호출부는 기울기가 붙은 경우를 여기서 갈라 포인터의 역매핑을 고친다 —
    /// 아니면 그려진 화면과 다른 곳을 집는다(요건서 7.2·12.6).</summary>
    public static LinearPart? Of(in PlaneMatrix m)
        => m.IsAffine ? Of(m.Top) : new LinearPart(m.Top.M11, m.Top.M12, m.Top.M21, m.Top.M22, new PlaneTilt(m.W, m.Keep));
}

/// <summary>클리핑 마스크·Track Matte 묶음(요건서 10.2·10.3). 그룹 마스크가 벡터 그림 전체에 주는 페인트는
/// <see cref="Node.Paint"/>라 여기 두지 않는다(요건서 10.1).</summary>
public sealed record MaskGroup(DrawItem[] Content, DrawItem[] Matte, bool Inverted)
{
    /// <summary>
    /// Record equality would compare the arrays by reference. This compares them item by item, so
    /// order matters.
    /// </summary>
    public bool SameAs(MaskGroup other)
        => Inverted == other.Inverted && Content.AsSpan().SequenceEqual(other.Content) && Matte.AsSpan().SequenceEqual(other.Matte);
}

/// <summary>마스크로 보일 그림.</summary>
public sealed record MaskedItem(MaskGroup Group) : DrawItem;
