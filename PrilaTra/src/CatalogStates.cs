/*
 * Enumerations for favorite availability, catalog access state and the amount of catalog work.
 */
namespace PrilaTra;
enum FavoriteAvailability { Blocked, Pending, Dated, Active, NoAccountApi }
enum CatalogAccessState { NoAccountApi, Active, Restricted, Unconfirmed }
enum CatalogWork { None, Light, Full }
