/*
 * Turns exceptions, raw runtime log text and server reply dictionaries into display entries that
 * pair one of a fixed set of Korean state labels with a short screen message and a scrubbed
 * technical detail. The constructor passes every message through SafeMessage and every detail
 * through Technical, so the factory methods Failure, Runtime and Server only pick a state and
 * fixed wording and leave the raw input to the detail. Times are shown at UTC+9: Header, Row and
 * DetailTime format them, and Display, DetailDisplay and LogBlock put those pieces together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TorvaRix.FireChanger
{
    /// <summary>
    /// 사용자가 화면에서 해석할 현재 상태만 담습니다. 저장한 줄은 저장한 줄로,
    /// 실행을 관측한 응답은 관측값으로만 표시하며 서버 응답으로 실제 적용을
    /// 추론하지 않습니다. 수치·경로·내부 실패 원문은 상세 보기에만 둡니다.
    /// </summary>
    internal sealed class UserActivity
    {
        /// <summary>
        /// Holds the same instant it was given, re-expressed at the +09:00 offset, so comparisons
        /// with other instants are unaffected.
        /// </summary>
        internal readonly DateTimeOffset At;
        internal readonly string State, Message, Details;
        /// <summary>
        /// Ordinal set of the state labels the constructor accepts; any other label is replaced
        /// rather than rejected.
        /// </summary>
        private static readonly HashSet<string> States = new HashSet<string>(
            new[] { "시작", "장치확인", "연결감지", "변경감지", "요청", "진행", "확인대기", "일부완료", "완료",
                    "실패", "거절", "취소", "복구" }, StringComparer.Ordinal);

        internal UserActivity(string state, string message, string details = null,
                              DateTimeOffset? at = null)
        {
            At = (at ?? DateTimeOffset.UtcNow).ToOffset(TimeSpan.FromHours(9));
            // A null or unlisted state becomes 확인대기 instead of throwing, so a mistyped label still
            // produces an entry.
            State = state != null && States.Contains(state) ? state : "확인대기";
            Message = SafeMessage(message);
            Details = Technical(details);
        }

        internal static string Header(DateTimeOffset at)
        {
            DateTimeOffset korea = at.ToOffset(TimeSpan.FromHours(9));
            // 년, 월 and 일 are not format specifiers and are copied literally, while M and d give
            // the month and day without leading zeros.
            return korea.ToString("yyyy년 M월 d일", CultureInfo.InvariantCulture) + " · 한국 시간";
        }

        internal static string DetailTime(DateTimeOffset at)
        {
            DateTimeOffset korea = at.ToOffset(TimeSpan.FromHours(9));
            // fff adds milliseconds and zzz prints the offset, which after ToOffset is always
            // +09:00.
            return korea.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
        }

        internal string Row(DateTimeOffset day)
        {
            DateTimeOffset korea = At.ToOffset(TimeSpan.FromHours(9));
            // Under ko-KR, tt gives the 오전/오후 designator before a 12-hour clock.
            string clock = korea.ToString("tt hh:mm:ss", CultureInfo.GetCultureInfo("ko-KR"));
            // Calendar days are compared in Korean time: an entry at 15:30 UTC is 00:30 on the
            // next Korean day, so if the reference day is the previous Korean day the row gets a
            // date prefix.
            if (korea.Date != day.ToOffset(TimeSpan.FromHours(9)).Date)
            {
                clock = korea.ToString("yyyy년 M월 d일 ", CultureInfo.InvariantCulture) + clock;
            }
            // Columns are joined with " | ", which is why SafeMessage turns any '|' in a message
            // into '·'.
            return clock + " | " + State + " | " + Message;
        }

        internal string Display
        {
            // Passing At as its own reference day means the date prefix is never added here; the
            // date comes from the header line instead.
            get { return Header(At) + Environment.NewLine + Row(At); }
        }

        internal string DetailDisplay
        {
            get
            {
                return DetailTime(At) + " · 이 PC에서 기록한 시각" +
                       Environment.NewLine + Details;
            }
        }

        internal string LogBlock(int pid, bool includeHeader)
        {
            // Line endings are normalised to \n first and then every break gets a four-space
            // indent, so multi-line details stay nested under their row in the log. This includes
            // Unicode line separators, which Technical has already turned into \n.
            string details = Details.Replace("\r\n", "\n").Replace("\r", "\n")
                                    .Replace("\n", Environment.NewLine + "    ");
            return (includeHeader ? Header(At) + Environment.NewLine : "") +
                   Row(At) + Environment.NewLine +
                   "  자세히 보기 · " + DetailTime(At) + " [PID " + pid + "] · " +
                   details + Environment.NewLine;
        }

        /// <summary>
        /// Masks secrets in free-form detail text. Bearer tokens go first, then double-quoted and
        /// single-quoted key values, so values with spaces are masked whole before the unquoted
        /// pass, which stops at whitespace, comma, semicolon, quote or brace.
        /// </summary>
        internal static string Technical(string value)
        {
            string text = value ?? "";
            text = Regex.Replace(text,
                @"(?i)(Bearer\s+)[^\s,;]+", "$1[비공개]");
            text = Regex.Replace(text,
                "(?i)((?:password|passwd|token|authorization|credential(?:s)?|api[_-]?key|secret|비밀번호)[\"']?\\s*[:=]\\s*)\"[^\"]*\"",
                "$1[비공개]");
            text = Regex.Replace(text,
                @"(?i)((?:password|passwd|token|authorization|credential(?:s)?|api[_-]?key|secret|비밀번호)[""']?\s*[:=]\s*)'[^']*'",
                "$1[비공개]");
            // Masks the user:password part of an http or https URL and keeps the scheme and the @
            // sign.
            text = Regex.Replace(text, @"(?i)(https?://)[^/\s:@]+:[^/\s@]+@", "$1[비공개]@");
            // Worked example: "token=abc123;x" becomes "token=[비공개];x", because the value ends at
            // the semicolon.
            text = Regex.Replace(text, "(?i)((?:password|passwd|token|authorization|credential(?:s)?|api[_-]?key|secret|비밀번호)\\s*[\"']?\\s*[:=]\\s*)[\"']?[^\\s,;\"'}]+", "$1[비공개]");
            // Windows security identifiers of the form S-1-… are replaced as a whole.
            text = Regex.Replace(text, @"S-1-\d+(?:-\d+)+", "[사용자 식별값 비공개]");
            text = Regex.Replace(text,
                @"[\p{Zl}\p{Zp}\u0085]", "\n");
            // The 8192 limit counts UTF-16 characters; longer text is cut and marked with "(상세
            // 생략)".
            return text.Length <= 8192 ? text
                : text.Substring(0, 8192) + "\r\n(상세 생략)";
        }

        /// <summary>
        /// Returns text fit for the main screen, and null becomes a generic prompt to open the
        /// details.
        /// </summary>
        internal static string SafeMessage(string value)
        {
            string text = value ?? "내용을 확인하지 못했습니다. 자세히 보기를 확인하세요.";
            // Any match discards the whole message instead of masking part of it. The patterns
            // cover drive paths, UNC prefixes, JSON-like braces, 32-hex or GUID values, hex
            // literals, System.* type names, URLs and credential words; the inline (?i) makes only
            // the keywords after it case-insensitive.
            if (Regex.IsMatch(text,
                @"[A-Za-z]:[\\/]|\\\\|\{[""\w]|\b[0-9a-fA-F]{32}\b|\b[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\b|0x[0-9a-fA-F]+|System\.\w+|https?://|비밀번호|(?i)\b(?:token|password|authorization|credentials?|secret|commandID|requestID|apiKey)\b"))
            {
                return "작업 내용을 확인해야 합니다. 자세히 보기를 확인한 뒤 입력과 연결 상태를 점검하세요.";
            }
            // Control, format and line or paragraph separator characters become spaces, so a
            // message always renders on one row line.
            text = Regex.Replace(text, @"[\p{Cc}\p{Zl}\p{Zp}\p{Cf}]", " ").Replace('|', '·');
            // Text over 700 characters is cut to 700 and gets an ellipsis.
            return text.Length <= 700 ? text : text.Substring(0, 700) + "…";
        }

        /// <summary>
        /// With pending set, the outcome is unknown rather than failed, so the entry reads 확인대기 and
        /// says the server save is unconfirmed. The full exception text goes only to the details.
        /// </summary>
        internal static UserActivity Failure(string task, Exception error, bool pending = false)
        {
            if (pending)
            {
                return new UserActivity("확인대기",
                    task + " 응답을 확인하지 못했습니다. 서버 저장 여부는 미확인입니다. " +
                    "초안은 유지되며 결과 확인으로 기존 요청을 조회하세요.",
                    error.ToString());
            }
            // The first matching test wins. ArgumentException also matches its subclasses, and the
            // message-prefix test runs only when none of the type tests matched.
            string note =
                error is FileNotFoundException
                    ? "필요한 파일을 찾지 못했습니다. 파일을 확인한 뒤 다시 시도하세요."
                : error is UnauthorizedAccessException
                    ? "파일 접근이 거부되었습니다. 접근 권한을 확인한 뒤 다시 시도하세요."
                : error is ArgumentException
                    ? "입력값을 확인하지 못했습니다. 이미지와 좌석 범위를 확인하세요."
                : error is TimeoutException
                    ? "응답 대기시간이 지났습니다. 연결 상태를 확인한 뒤 다시 조회하세요."
                : error.Message.StartsWith("ETCLauncher 관리 연결이 종료되었습니다.",
                                           StringComparison.Ordinal)
                    ? "관리 연결이 종료되어 응답을 확인하지 못했습니다. 연결 상태와 코어 버전을 확인한 뒤 다시 조회하세요."
                    : "처리를 마치지 못했습니다. 자세히 보기에서 원인을 확인하고 입력과 연결 상태를 점검하세요.";
            return new UserActivity("실패", task + " 미완료 · " + note + " 초안은 유지됩니다.", error.ToString());
        }

        /// <summary>
        /// Maps a raw runtime log line to a state by substring checks, and the first match wins, so
        /// order decides. For example, "오류: 사용자 취소" yields 실패 because the error check comes before
        /// the 취소 check. Text that matches nothing becomes 확인대기.
        /// </summary>
        internal static UserActivity Runtime(string raw)
        {
            string text = raw ?? "";
            // Every result carries the raw line as its details, which the constructor scrubs
            // through Technical.
            UserActivity E(string state, string message)
            { return new UserActivity(state, message, text); }
            if (text.Contains("복구 실패"))
            {
                return E("실패",
                    "복구 작업을 마치지 못했습니다. 원본과 관리프로그램 상태를 확인하고 자세히 보기를 점검하세요.");
            }
            if (text.Contains("원본 복구 완료"))
            {
                return E("복구",
                    "원본 배경 파일 복구를 확인했습니다. 실제 화면 표시는 미확인입니다.");
            }
            if (text.Contains("가용성 복구 완료"))
            {
                return E("복구",
                    "종료했던 관리프로그램 재실행을 확인했습니다. 실제 화면 표시는 미확인입니다.");
            }
            if (text.Contains("오류:") || text.Contains("예외:") || text.Contains("검사 실패"))
            {
                return E("실패",
                    "배경 변경 작업에서 오류가 발생했습니다. 자세히 보기에서 원인을 확인하고 원본과 관리프로그램 상태를 점검하세요.");
            }
            if (text.Contains("취소"))
                return E("취소", "작업 취소를 확인했습니다. 배경 변경·복구 여부는 해당 작업 기록을 확인하세요.");
            if (text.Contains("시간 초과"))
            {
                return E("확인대기",
                    "대기시간 동안 적용할 관리프로그램을 확인하지 못해 작업을 종료했습니다. 실행 상태를 확인한 뒤 다시 실행하세요.");
            }
            // "자리번호" without a space gets its own seat-number wording, while "자리 번호" with a space
            // falls into the broader refusal check below.
            if (text.Contains("자리번호") || text.Contains("숫자 구간"))
            {
                return E("거절",
                    "자리번호를 확인하지 못해 배경을 적용하지 않았습니다. 컴퓨터 이름과 좌석 범위 설정을 확인하세요.");
            }
            if (text.Contains("차단") || text.Contains("보호조건") || text.Contains("꺼짐") ||
                text.Contains("자리 번호") || text.Contains("표식") || text.Contains("SuperFlag") ||
                text.Contains("DsClient") || text.Contains("Apply.exe"))
            {
                return E("거절",
                    "현재 설정 또는 실행 조건에서 배경 변경을 허용하지 않아 적용하지 않았습니다. 설정과 실행 환경을 확인하세요.");
            }
            if (text.Contains("승격 요청"))
            {
                return E("요청",
                    "관리자 권한 실행을 요청했습니다. 실제 작업 시작은 아직 확인되지 않았습니다.");
            }
            if (text.Contains("관리자 실행 확인"))
                return E("장치확인", "이 PC에서 관리자 권한 실행을 확인했습니다. 배경 변경은 아직 수행하지 않았습니다.");
            if (text.Contains("감지 실행 정보"))
                return E("시작", "배경 변경에 사용할 설정과 원본 이미지 정보를 확인했습니다.");
            if (text.Contains("단발 실행 준비"))
                return E("확인대기", "관리프로그램 감지를 기다립니다. 아직 배경을 변경하지 않았습니다.");
            if (text.Contains("감지 진단") || text.Contains("최종 관측"))
                return E("장치확인", "관리프로그램 실행 상태를 조회했습니다. 감지 결과와 확인되지 않은 항목은 자세히 보기에서 확인하세요.");
            if (text.Contains("감지 대상 확인"))
                return E("연결감지", "배경 변경 대상 관리프로그램을 감지했습니다. 적용은 아직 확인되지 않았습니다.");
            if (text.Contains("동일 사용자 확인") || text.Contains("인수 확인"))
                return E("장치확인", "감지한 관리프로그램의 실행 정보를 확인했습니다.");
            if (text.Contains("이미 동일"))
            {
                return E("완료",
                    "배경 원본 설정이 이미 같아 변경과 재시작을 생략했습니다. 실제 화면 표시는 미확인입니다.");
            }
            if (text.Contains("원본 배경 적용") || text.Contains("재실행 생존 확인") ||
                text.Contains("단발 작업 완료"))
            {
                return E("일부완료",
                    "배경 처리 작업을 종료했습니다. 파일 설정·재실행 결과는 개별 기록을 확인하세요. 실제 화면 표시는 미확인입니다.");
            }
            if (text.Contains("중복 실행 생략"))
            {
                return E("거절",
                    "기존 작업이 실행 중이어서 중복 실행을 생략했습니다. 기존 작업 완료 여부는 미확인입니다.");
            }
            if (text.Contains("백업 확인"))
                return E("진행", "원본 백업을 확인하고 배경 파일 쓰기를 시작합니다.");
            if (text.Contains("배경 쓰기 확인"))
                return E("진행", "배경 파일 쓰기를 확인하고 대상 관리프로그램 종료를 진행합니다. 실제 화면 표시는 미확인입니다.");
            if (text.Contains("대상 종료 확인"))
                return E("진행", "대상 관리프로그램 종료를 확인하고 같은 실행파일의 재실행을 진행합니다.");
            return E("확인대기", "작업 상태를 기록했습니다. 확인된 내용과 미확인 항목은 자세히 보기에서 확인하세요.");
        }

        /// <summary>
        /// Builds the entry for a server reply. It counts the items of reply["servers"] and counts
        /// a success only when an item's "success" value is the boolean true.
        /// </summary>
        internal static UserActivity Server(string wireState, bool pending,
            Dictionary<string, object> reply, string detail)
        {
            int count = 0, success = 0; List<string> names = new List<string>();
            object listValue;
            if (reply != null && reply.TryGetValue("servers", out listValue))
            {
                IEnumerable items = listValue as IEnumerable;
                // A string is also IEnumerable, so it is excluded here to avoid counting its
                // characters as servers.
                if (items != null && !(listValue is string))
                {
                    foreach (object item in items)
                    {
                        // Every item is counted, even one that is not a dictionary, so malformed
                        // rows lower the success ratio instead of disappearing.
                        count++;
                        Dictionary<string, object> row = item as Dictionary<string, object>;
                        object successValue; bool ok = row != null &&
                            row.TryGetValue("success", out successValue) && successValue is bool &&
                            (bool)successValue;
                        if (ok) success++;
                        string name = "서버 " + count;
                        object nodeValue;
                        if (row != null && row.TryGetValue("node", out nodeValue))
                        {
                            Dictionary<string, object> node =
                                nodeValue as Dictionary<string, object>;
                            object nameValue;
                            if (node != null && node.TryGetValue("name", out nameValue))
                            {
                                string text = nameValue as string;
                                // A node name is used only if it has at most 40 characters and
                                // SafeMessage would leave it unchanged; otherwise the positional
                                // label such as "서버 3" stays.
                                if (text != null && text.Length <= 40 &&
                                    SafeMessage(text) == text) name = text;
                            }
                        }
                        // At most four servers are named on screen. With five servers and three
                        // successes the text reads "서버 5대 중 3대 저장 확인; …" followed by "(나머지는 자세히
                        // 보기)".
                        if (names.Count < 4) names.Add(name + (ok ? " 완료" : " 확인대기"));
                    }
                }
            }
            string serverText = count > 0
                ? ("서버 " + count + "대 중 " + success + "대 저장 확인; " +
                   string.Join(" / ", names) + (count > 4 ? " (나머지는 자세히 보기)" : "") + ". ")
                : "서버별 저장 결과는 아직 확인되지 않았습니다. ";
            // 완료 requires a non-pending "saved" reply in which every counted server succeeded; an
            // empty list never qualifies.
            if (!pending && wireState == "saved" && count > 0 && success == count)
            {
                return new UserActivity("완료", serverText +
                    "응답을 조회해 모든 대상의 서버 저장을 확인했습니다. 현재 PC 저장·자리 수신·실제 배경 표시는 별도 확인입니다.",
                    detail);
            }
            // "nochange" counts as complete even when no server rows were returned.
            if (!pending && wireState == "nochange")
            {
                return new UserActivity("완료",
                    "응답을 조회해 서버 기준과 동일한 설정임을 확인했습니다. " +
                    "새 서버 저장은 수행하지 않았으며 실제 PC 적용은 미확인입니다.", detail);
            }
            // 일부완료 only when some but not all servers succeeded, so a 3-of-5 "saved" reply lands
            // here. Zero successes, or any other case, gives 확인대기.
            return new UserActivity(success > 0 && success < count ? "일부완료" : "확인대기",
                serverText + "서버 응답 조회 결과입니다. 초안은 유지됩니다. " +
                "결과 확인으로 기존 요청을 다시 조회하세요. 실제 PC 적용은 미확인입니다.", detail);
        }
    }
}
