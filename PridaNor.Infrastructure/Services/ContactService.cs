/*
 * Reads and edits contacts, mapping between the Contact entity and its list and detail DTOs. List
 * queries go straight to the database context. Single lookups, adds, updates and deletes go
 * through the contact repository and are committed by a separate unit-of-work save. Writes return
 * a Result, which fails with a message when the contact is missing or, on delete, is still
 * referenced by invoices.
 */
using PridaNor.Application.Common.Interfaces;
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Application.Services;
using PridaNor.Domain.Entities;
using PridaNor.Domain.Enums;
using PridaNor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PridaNor.Infrastructure.Services;

public class ContactService : IContactService
{
    private readonly PridaNorDbContext _db;
    private readonly IRepository<Contact> _contactRepo;
    private readonly IUnitOfWork _unitOfWork;

    public ContactService(PridaNorDbContext db, IRepository<Contact> contactRepo, IUnitOfWork unitOfWork)
    {
        _db = db;
        _contactRepo = contactRepo;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Without a type, every contact is returned. Either way the list is ordered by name and
    /// loaded, and only then projected to DTOs in memory.
    /// </summary>
    public async Task<IReadOnlyList<ContactListDto>> GetContactsAsync(ContactType? type = null, CancellationToken ct = default)
    {
        var query = _db.Contacts.AsQueryable();
        if (type.HasValue)
            query = query.Where(c => c.ContactType == type.Value);

        return (await query.OrderBy(c => c.Name).ToListAsync(ct))
            .Select(c => new ContactListDto(c.Id, c.Name, c.ContactType, c.Email, c.Phone, c.IsActive))
            .ToList();
    }

    public async Task<ContactDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var entity = await _contactRepo.GetByIdAsync(id, ct);
        return entity == null ? null : MapContact(entity);
    }

    /// <summary>
    /// The DTO is not validated and its Id is ignored. The returned DTO is mapped from the entity
    /// after the save.
    /// </summary>
    public async Task<Result<ContactDto>> CreateContactAsync(ContactDto dto, CancellationToken ct = default)
    {
        var entity = new Contact
        {
            Name = dto.Name,
            ContactType = dto.ContactType,
            Email = dto.Email,
            Phone = dto.Phone,
            Address = dto.Address,
            TaxIdNumber = dto.TaxIdNumber,
            PaymentTermsDays = dto.PaymentTermsDays,
            IsActive = dto.IsActive
        };
        await _contactRepo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<ContactDto>.Success(MapContact(entity));
    }

    /// <summary>
    /// The contact is found by dto.Id and every editable field is overwritten from the DTO, so any
    /// value left empty in the DTO is stored as given rather than kept from before.
    /// </summary>
    public async Task<Result<ContactDto>> UpdateContactAsync(ContactDto dto, CancellationToken ct = default)
    {
        var entity = await _contactRepo.GetByIdAsync(dto.Id, ct);
        if (entity == null)
            return Result<ContactDto>.Failure("Contact not found.");

        entity.Name = dto.Name;
        entity.ContactType = dto.ContactType;
        entity.Email = dto.Email;
        entity.Phone = dto.Phone;
        entity.Address = dto.Address;
        entity.TaxIdNumber = dto.TaxIdNumber;
        entity.PaymentTermsDays = dto.PaymentTermsDays;
        entity.IsActive = dto.IsActive;

        await _contactRepo.UpdateAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result<ContactDto>.Success(MapContact(entity));
    }

    public async Task<Result> DeleteContactAsync(int id, CancellationToken ct = default)
    {
        var entity = await _contactRepo.GetByIdAsync(id, ct);
        if (entity == null)
            return Result.Failure("Contact not found.");

        // A contact that any invoice still points at is refused before deletion, so those invoices
        // stay linked to an existing contact.
        var hasInvoices = await _db.Invoices.AnyAsync(i => i.ContactId == id, ct);
        if (hasInvoices)
            return Result.Failure("Cannot delete contact with existing invoices.");

        await _contactRepo.DeleteAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Shared by get, create and update, so all three return the same detail shape.
    /// </summary>
    private static ContactDto MapContact(Contact c) =>
        new(c.Id, c.Name, c.ContactType, c.Email, c.Phone, c.Address,
            c.TaxIdNumber, c.PaymentTermsDays, c.IsActive);
}
