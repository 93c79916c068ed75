/*
 * Declares create, read, update and delete for contacts, returning light ContactListDto rows for
 * lists and full ContactDto records for single reads and writes.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Domain.Enums;

namespace PridaNor.Application.Services;

public interface IContactService
{
    /// <summary>
    /// type defaults to null, so a caller may list contacts without naming a ContactType.
    /// </summary>
    Task<IReadOnlyList<ContactListDto>> GetContactsAsync(ContactType? type = null, CancellationToken ct = default);
    Task<ContactDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Result<ContactDto>> CreateContactAsync(ContactDto dto, CancellationToken ct = default);
    Task<Result<ContactDto>> UpdateContactAsync(ContactDto dto, CancellationToken ct = default);
    Task<Result> DeleteContactAsync(int id, CancellationToken ct = default);
}
