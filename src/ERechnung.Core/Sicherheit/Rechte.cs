/*
 * Maps roles to permissions: administrators, accounting and sales may edit documents, only
 * administrators and accounting may export, and the read-only role gets neither.
 */
namespace ERechnung.Core.Sicherheit;

public enum Rolle { Administrator, Buchhaltung, Vertrieb, Lesen }

public enum Recht { BelegeBearbeiten, Exportieren }

public sealed record Benutzer(string Name, Rolle Rolle);

public static class Rechte
{
    public static bool Darf(Rolle rolle, Recht recht) => recht switch
    {
        Recht.BelegeBearbeiten => rolle is Rolle.Administrator or Rolle.Buchhaltung or Rolle.Vertrieb,
        Recht.Exportieren => rolle is Rolle.Administrator or Rolle.Buchhaltung,
        _ => false,
    };
}
