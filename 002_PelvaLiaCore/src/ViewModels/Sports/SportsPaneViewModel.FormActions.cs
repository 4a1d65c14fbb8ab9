/*
 * Answers a companion device's pending Sports role request: allowing grants the role that device
 * asked for, and denying passes the refusal to the sports companion.
 */
using System.Collections.Generic;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

public sealed partial class SportsPaneViewModel
{
  public void AllowRole(Guid deviceId)
  {
    string? role = _studio.Companion?.Modes.SportsRoleRequests.GetValueOrDefault(deviceId);
    if (role is not null) _studio.SportsCompanion?.SetRole(role, true, deviceId);
  }

  public void DenyRole(Guid deviceId)
  {
    _studio.SportsCompanion?.DenyRoleRequest(deviceId);
  }
}
