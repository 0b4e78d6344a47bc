/*
 * Evaluates an arithmetic expression string to a double by recursive descent, with one method per
 * precedence level: ParseAll → ParseAdditive → ParseMultiplicative → ParseUnary → ParsePower →
 * ParsePrimary. ParsePrimary calls back into ParseAdditive for parenthesised groups and for
 * function arguments. All levels share the parser's cursor `_i`, the argument nesting count
 * `_argDepth` and the recursion counter `_depth`. Bad input is reported as a FormatException with
 * localized text. TryEvaluate turns that into a false result, and Format renders a result for
 * display.
 */
using System.Globalization;

namespace DorraTra.Core.Text;

/// <summary>
/// 사칙 연산·괄호 산술식 평가기(계산기 도구의 본체).
/// 연산자 우선순위 — 덧셈·뺄셈 &lt; 곱셈·나눗셈·나머지 &lt; 거듭제곱(^, 오른쪽 결합) &lt; 괄호.
/// 단항 부호는 거듭제곱보다 낮아서 -2^2 는 -(2^2)=-4 로 읽힌다(수학 관례).
/// 숫자는 . 소수점, _ (1_000), 최상위식의 1,234,567 같은 천 단위 , 구분자, e 지수 표기를 받는다
/// (함수 인자 목록 안에서는 쉼표가 인자 구분자 — min(1,2)). pi·e·tau, sqrt·sin·cos·tan·asin·acos·
/// atan·abs·floor·ceil·exp·ln·log·log10·log2·pow·min·max·round 함수를 받는다(log(x)=
/// 자연로그, log(x,밑)). 유니코드 × ÷ 도 곱셈·나눗셈으로 받는다. % 는 나머지 연산이다.
/// 값이 NaN이면 실패로 본다. 순수 로직.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// A blank or null expression is rejected before parsing starts. Each call builds its own
    /// Parser, so no cursor or depth state carries over from one evaluation to the next.
    /// </summary>
    public static double Evaluate(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            throw new FormatException(LibraryText.Get("Core_Expr_Empty", "수식이 비었습니다."));
        return new Parser(expression).ParseAll();
    }

    public static bool TryEvaluate(string expression, out double value)
    {
        // A NaN result such as sqrt(-1) is reported as false. Infinity, for example from 1/0, is
        // returned as success. Only these three exception types are caught; any other exception
        // propagates to the caller.
        try { value = Evaluate(expression); return !double.IsNaN(value); }
        catch (FormatException) { value = double.NaN; return false; }
        catch (OverflowException) { value = double.NaN; return false; }
        catch (ArgumentException) { value = double.NaN; return false; }
    }

    public static string Format(double v)
    {
        // A value within 1e-10 of a whole number and below 1e15 in magnitude prints as an integer,
        // so 2.99999999999 prints as "3". Anything else uses G15, which prints 0.1+0.2 as "0.3"
        // rather than 0.30000000000000004.
        if (Math.Abs(v - Math.Round(v)) < 1e-10 && Math.Abs(v) < 1e15)
            return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        return v.ToString("G15", CultureInfo.InvariantCulture);
    }

    private sealed class Parser
    {
        private readonly string _s;
        /// <summary>
        /// Read position shared by every parse method. Each method consumes its own characters and
        /// leaves `_i` on the first character it did not use.
        /// </summary>
        private int _i;
        // 천 단위 구분자(,)는 인자 구분자(,)와 겹친다 — 함수 인자 목록 안에서는 쉼표를 인자
        // 구분자로(min(1,20)), 최상위식(1,234)에서는 천 단위 구분자로 읽는다.
        private int _argDepth;
        /// <summary>
        /// Only ParseUnary increments this counter. Every nesting path passes through ParseUnary
        /// (parentheses, arguments, exponents, signs), so the limit of 200 bounds recursion for
        /// inputs like "((((...".
        /// </summary>
        private int _depth;                       // 재귀 한도
        private const int MaxDepth = 200;
        public Parser(string s) => _s = s;
        public double ParseAll()
        {
            double v = ParseAdditive();
            SkipWs();
            // Leftover input is an error. "2 3" stops after 2, and the parser then reports '3' at
            // position 3, because the reported position is 1-based.
            if (_i < _s.Length) throw Unexpected();
            return v;
        }
        private void SkipWs()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }
        /// <summary>
        /// Indexes `_s[_i]`, so it is only called while `_i` is still inside the string.
        /// </summary>
        private FormatException Unexpected() => new(LibraryText.Format("Core_Expr_UnexpectedCharFormat", "'{0}' 위치 {1}: 해석할 수 없습니다.", _s[_i], _i + 1));
        // 덧셈/뺄셈
        private double ParseAdditive()
        {
            double v = ParseMultiplicative();
            while (true)
            {
                SkipWs();
                // The loop makes these operators left-associative: 10-3-2 is (10-3)-2 = 5.
                if (_i < _s.Length && _s[_i] == '+') { _i++; v += ParseMultiplicative(); }
                else if (_i < _s.Length && _s[_i] == '-') { _i++; v -= ParseMultiplicative(); }
                else break;
            }
            return v;
        }
        // 곱셈/나눗셈/나머지(%)
        private double ParseMultiplicative()
        {
            double v = ParseUnary();
            while (true)
            {
                SkipWs();
                // Division by zero yields infinity rather than an error. % is the C# remainder,
                // whose sign follows the left operand: -7%3 gives -1.
                if (_i < _s.Length && (_s[_i] == '*' || _s[_i] == '×')) { _i++; v *= ParseUnary(); }
                else if (_i < _s.Length && (_s[_i] == '/' || _s[_i] == '÷')) { _i++; v /= ParseUnary(); }
                else if (_i < _s.Length && _s[_i] == '%') { _i++; v %= ParseUnary(); }
                else break;
            }
            return v;
        }
        // 단항 부호 — -2^2 가 -(2^2)=-4 로 읽히도록 거듭제곱보다 낮게(피연산자는 거듭제곱)
        private double ParseUnary()
        {
            if (++_depth > MaxDepth) throw new FormatException(LibraryText.Format("Core_Expr_TooDeepFormat", "수식이 너무 깊게 겹쳤습니다(최대 {0}겹).", MaxDepth));
            try
            {
                SkipWs();
                // A sign applies to the whole power that follows it, so -2^2 gives -4. Signs can
                // also stack: "--3" gives 3.
                if (_i < _s.Length && _s[_i] == '-') { _i++; return -ParseUnary(); }
                if (_i < _s.Length && _s[_i] == '+') { _i++; return ParseUnary(); }
                return ParsePower();
            }
            finally { _depth--; }
        }
        private double ParsePower()      // 거듭제곱: 오른쪽 결합(2^3^2 = 2^9)
        {
            double v = ParsePrimary();
            SkipWs();
            // The exponent is parsed through ParseUnary, which allows a signed exponent (2^-1 =
            // 0.5) and makes the operator right-associative. For 2^3^2, the exponent becomes 3^2 =
            // 9, and the result is 2^9 = 512.
            if (_i < _s.Length && _s[_i] == '^') { _i++; return Math.Pow(v, ParseUnary()); }
            return v;
        }
        private double ParsePrimary()
        {
            SkipWs();
            if (_i >= _s.Length) throw new FormatException(LibraryText.Get("Core_Expr_UnexpectedEnd", "수식이 갑자기 끝났습니다."));
            char c = _s[_i];
            if (c == '(')
            {
                _i++;
                double v = ParseAdditive();
                SkipWs();
                if (_i >= _s.Length || _s[_i] != ')') throw new FormatException(LibraryText.Get("Core_Expr_MissingCloseParen", "닫는 괄호가 없습니다."));
                _i++;
                return v;
            }
            if (char.IsDigit(c) || c == '.')
            {
                int st = _i;
                while (_i < _s.Length)
                {
                    char d = _s[_i];
                    // A comma is taken as a thousands separator only at top level and only when
                    // exactly three digits follow. "1,234,567" becomes 1234567. In "1,2345" the
                    // scan stops at the comma, which then fails as an unexpected character.
                    if (char.IsDigit(d) || d == '.' || d == '_') _i++;
                    else if (d == ',' && _argDepth == 0 && _i + 3 < _s.Length
                        && char.IsDigit(_s[_i + 1]) && char.IsDigit(_s[_i + 2]) && char.IsDigit(_s[_i + 3])
                        && !(_i + 4 < _s.Length && char.IsDigit(_s[_i + 4]))) _i++; // 천 단위 구분자
                    else break;
                }
                // The exponent is consumed only when e/E is followed by a digit or a sign. In "2e"
                // the 'e' is left over and later rejected. "1e+" is consumed but then fails
                // TryParse.
                if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E') && _i + 1 < _s.Length
                    && (char.IsDigit(_s[_i + 1]) || _s[_i + 1] == '-' || _s[_i + 1] == '+'))
                {
                    _i += 2;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                string raw = _s[st.._i].Replace("_", "").Replace(",", "");
                // Underscores and separator commas are removed before parsing. Repeated dots such
                // as "1.2.3" are scanned as part of the number but fail here. A leading dot is
                // accepted: ".5" gives 0.5.
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) throw new FormatException(LibraryText.Format("Core_Expr_NotNumberFormat", "숫자가 아닙니다: {0}", raw));
                return v;
            }
            if (char.IsLetter(c))
            {
                int st = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                // Names may contain digits and underscores (log10) and are lower-cased, so "PI"
                // and "Sqrt" both resolve.
                string name = _s[st.._i].ToLowerInvariant();
                SkipWs();
                if (_i < _s.Length && _s[_i] == '(')
                {
                    _i++;
                    var args = new List<double>();
                    SkipWs();
                    // Empty parentheses pass zero arguments. Every branch of Call rejects a
                    // zero-argument call, so "min()" fails with its own message.
                    if (_i < _s.Length && _s[_i] == ')') _i++;                       // 인자 없는 함수
                    else
                    {
                        // While this count is above zero, commas separate arguments. The count
                        // stays raised inside nested parentheses within an argument, so thousands
                        // separators are not recognised anywhere inside a call.
                        _argDepth++;
                        while (true)
                        {
                            args.Add(ParseAdditive());
                            SkipWs();
                            if (_i < _s.Length && _s[_i] == ',') { _i++; continue; }
                            break;
                        }
                        if (_i < _s.Length && _s[_i] == ')') _i++;
                        else throw new FormatException(LibraryText.Format("Core_Expr_UnclosedCallFormat", "{0}(...) 의 괄호가 안 닫혔습니다.", name));
                        _argDepth--;
                    }
                    return Call(name, args);
                }
                // A bare name is accepted only as a constant. A function name written without
                // parentheses, as in "sqrt 4", fails as an unknown name.
                return name switch { "pi" => Math.PI, "e" => Math.E, "tau" => Math.Tau, _ => throw new FormatException(LibraryText.Format("Core_Expr_UnknownNameFormat", "알 수 없는 이름: {0}", name)) };
            }
            throw Unexpected();
        }
        private static double Call(string f, List<double> a)
        {
            // Used by every single-argument function to require exactly one argument. "log" also
            // falls back to this when it is not given two arguments.
            double One() { if (a.Count != 1) throw new FormatException(LibraryText.Format("Core_Expr_OneArgFormat", "{0} 는 인자 1개", f)); return a[0]; }
            // log(8,2) uses the second argument as the base and gives 3. round rounds halves away
            // from zero, so round(2.5) = 3 and round(-2.5) = -3. "ceiling" is accepted as an alias
            // for ceil.
            return f switch
            {
                "sqrt" => Math.Sqrt(One()), "sin" => Math.Sin(One()), "cos" => Math.Cos(One()),
                "tan" => Math.Tan(One()), "asin" => Math.Asin(One()), "acos" => Math.Acos(One()),
                "atan" => Math.Atan(One()), "abs" => Math.Abs(One()), "floor" => Math.Floor(One()),
                "ceil" or "ceiling" => Math.Ceiling(One()), "exp" => Math.Exp(One()), "ln" => Math.Log(One()),
                "log" => a.Count == 2 ? Math.Log(a[0], a[1]) : Math.Log(One()),
                "log10" => Math.Log10(One()), "log2" => Math.Log2(One()),
                "round" => a.Count switch
                {
                    1 => Math.Round(a[0], MidpointRounding.AwayFromZero),
                    2 => ValidDigits(a[1]) is { } d ? Math.Round(a[0], (int)d, MidpointRounding.AwayFromZero)
                        : throw new FormatException(LibraryText.Get("Core_Expr_RoundDigits", "round 의 자릿수는 0~15 사이 정수여야 합니다.")),
                    _ => throw new FormatException(LibraryText.Get("Core_Expr_RoundArgs", "round 는 인자 1~2개")),
                },
                "pow" => a.Count == 2 ? Math.Pow(a[0], a[1]) : throw new FormatException(LibraryText.Get("Core_Expr_PowArgs", "pow 는 인자 2개")),
                "min" => a.Count > 0 ? a.Min() : throw new FormatException(LibraryText.Get("Core_Expr_MinArgs", "min 은 인자 1개 이상")),
                "max" => a.Count > 0 ? a.Max() : throw new FormatException(LibraryText.Get("Core_Expr_MaxArgs", "max 는 인자 1개 이상")),
                _ => throw new FormatException(LibraryText.Format("Core_Expr_UnknownFunctionFormat", "알 수 없는 함수: {0}", f)),
            };
        }
        // round 의 자릿수는 0~15(double의 유효 10진수) — NaN·음수·비정수·과대값은 null(호출부가 throw)
        private static double? ValidDigits(double d) =>
            double.IsNaN(d) || d < 0 || d > 15 || d != Math.Floor(d) ? null : d;
    }
}
