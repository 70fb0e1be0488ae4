// Stand-in for UnityEngine.UIElements styles (UI Toolkit can't be had here): the inline style
// (IStyle) with its style value types and conversions, the value structs (Length, Angle, Rotate,
// Scale, Translate, TransformOrigin, BackgroundSize, Background, FontDefinition), the style enums,
// and resolvedStyle, read back from the inline style, the element's set rect and its parents.
// There is no layout engine and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }
}

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum Overflow { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum Visibility { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum BackgroundSizeType { Length, Cover, Contain }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static implicit operator Angle(float value) => new Angle(value);
        public bool Equals(Angle o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct Rotate
    {
        public Rotate(Angle angle) { this.angle = angle; }
        public Angle angle { get; set; }
    }

    public struct Scale
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
        public Vector3 value { get; set; }
    }

    public struct Translate
    {
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
    }

    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
    }

    public struct BackgroundSize
    {
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = default; y = default; }
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct FontDefinition
    {
        public Font font { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    /// <summary>A style value: a value of T (keyword Undefined), or a keyword.</summary>
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
    }

    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
    }

    public struct StyleInt : IStyleValue<int>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
    }

    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public bool Equals(StyleColor o) => keyword == o.keyword && value.r == o.value.r && value.g == o.value.g && value.b == o.value.b && value.a == o.value.a;
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value.r, value.g, value.b, value.a, keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
    }

    public struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    public struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D t) : this(Background.FromTexture2D(t)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground(t);
    }

    public struct StyleBackgroundSize : IStyleValue<BackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public struct StyleFontDefinition : IStyleValue<FontDefinition>
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public struct StyleRotate : IStyleValue<Rotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(v);
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>An element's inline style; a property not set reads StyleKeyword.Null, as in Unity.</summary>
    sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
    }

    public interface IResolvedStyle
    {
        Color color { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float width { get; }
    }

    /// <summary>Values as set inline, inherited (color, font size) or taken from the element's rect.</summary>
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement _e;
        public ResolvedStyle(VisualElement e) { _e = e; }
        IStyle S => _e.style;

        public Color color => S.color.keyword == StyleKeyword.Undefined ? S.color.value
            : _e.hierarchy.parent?.resolvedStyle.color ?? Color.black;
        public DisplayStyle display => S.display.keyword == StyleKeyword.Undefined ? S.display.value : DisplayStyle.Flex;
        public float fontSize => S.fontSize.keyword == StyleKeyword.Undefined ? S.fontSize.value.value
            : _e.hierarchy.parent?.resolvedStyle.fontSize ?? 12f;
        public float height => _e.layout.height;
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float width => _e.layout.width;
    }
}
