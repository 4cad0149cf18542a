using Evvitra.Data.Enums;

namespace Evvitra.Data.Models.DTOs;

public class SubscriberDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public SubscriberPlan Plan { get; set; }
    public bool IsApproved { get; set; }
    public bool IsActive { get; set; }
    public DateTime SubscribedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int BranchCount { get; set; }
    public int UserCount { get; set; }
}

public class PendingSubscriberDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public DateTime SubscribedAt { get; set; }
}

public class CreateSubscriberDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public SubscriberPlan Plan { get; set; } = SubscriberPlan.Basic;
    public DateTime? ExpiresAt { get; set; }
}

public class UpdateSubscriberDto
{
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public SubscriberPlan Plan { get; set; } = SubscriberPlan.Basic;
    public bool IsApproved { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? ExpiresAt { get; set; }
}

public class RegisterSubscriberDto : CreateSubscriberDto
{
    public string AdminUsername { get; set; } = string.Empty;
    public string AdminPassword { get; set; } = string.Empty;
    public string AdminFirstName { get; set; } = string.Empty;
    public string AdminLastName { get; set; } = string.Empty;
}

public class PlatformStatsDto
{
    public int TotalSubscribers { get; set; }
    public int ActiveSubscribers { get; set; }
    public int ExpiringIn30Days { get; set; }
    public Dictionary<string, int> ByPlan { get; set; } = new();
    public List<ExpiringSubscriberDto> Expiring { get; set; } = new();
    public List<RecentSubscriberDto> Recent { get; set; } = new();
}

public class ExpiringSubscriberDto
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public class RecentSubscriberDto
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public DateTime SubscribedAt { get; set; }
}
