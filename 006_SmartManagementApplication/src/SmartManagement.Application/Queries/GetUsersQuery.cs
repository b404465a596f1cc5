/*
 * Declares an empty users query record. Its type alone identifies the request.
 */
namespace SmartManagement.Application.Queries;

public sealed record GetUsersQuery;
