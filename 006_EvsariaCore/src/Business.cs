namespace Evsaria.Core;

/// <summary>A request to send reminders for several appointments with one template; <paramref name="Relance"/> marks a
/// follow-up. / طلب إرسال تذكيرات لعدة مواعيد بنموذج واحد.</summary>
public sealed record SvRemindRequest(IReadOnlyList<Guid> Appts, Guid Tpl, IReadOnlyList<SvRemindLine> Lines, bool Relance = false);

/// <summary>One reminder line: the appointment, the language chosen and the SMS segments counted. / سطر تذكير واحد.</summary>
public sealed record SvRemindLine(Guid Appt, string Lang, int Seg);
