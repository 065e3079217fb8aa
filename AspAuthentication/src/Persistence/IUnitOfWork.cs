using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AspAuthentication.Persistence
{
    /// <summary>
    /// Interface containing all the methids for creating, updating, deleting and retrieving entities from the database as well as handling all the user specific actions.
    /// </summary>
    public interface IUnitOfWork
    {
        /// <summary>
        /// Saves an entity inside the db and returns the entity that was saved.
        /// </summary>
        /// <typeparam name="T">The type of the entity to save must be exposed for all neccesary contracts in the IUnitOfWork</typeparam>
        /// <param name="domainBaseObject">The object to save.</param>
        /// <returns>Returns the object that was saved.</returns>
        T Create<T>(T domainBaseObject) where T : class;

        /// <summary>
        /// Bulk save entities inside the db and returns a list of entities that was saved.
        /// </summary>
        /// <typeparam name="T">The type of the entity to save must be exposed for all neccesary contracts in the IUnitofWork</typeparam>
        /// <param name="domainBaseObjects">The list of entities to save.</param>
        /// <returns>Returns the list of entities that was saved.</returns>
        IList<T> Create<T>(IList<T> domainBaseObjects) where T : class;

        /// <summary>
        /// Updates an entity inside the persisted data store.
        /// </summary>
        /// <typeparam name="T">The type of the entity to save must be exposed for all neccesary contracts in the Unit of Work</typeparam>
        /// <param name="domainBaseObject">The entity to save.</param>
        /// <returns>Returns the entity that was saved.</returns>
        T Update<T>(T domainBaseObject) where T : class;

        /// <summary>
        /// Bulk updates entities inside the persisted data store.
        /// </summary>
        /// <typeparam name="T">The type of the entities to update</typeparam>
        /// <param name="domainBaseObjects">The list of entities to update.</param>
        /// <returns>Returns the list of entities that was updated.</returns>
        IList<T> Update<T>(IList<T> domainBaseObjects) where T : class;

        /// <summary>
        /// Gets a single entity by a predicate.
        /// </summary>
        /// <typeparam name="T">The type of the entity that has to be gotten</typeparam>
        /// <param name="predicate">The predicate specifying how to retrieve the entity.</param>
        /// <returns>Returns the object retreived by the predicate provided. This method is quite sensitive. Make sure the predicate provided actually matches the object being queried!</returns>
        T RetrieveDomainObject<T>(Expression<Func<T, bool>> predicate = null) where T : class;

        /// <summary>
        /// Searches for object(s) matching the predicate provided.
        /// </summary>
        /// <typeparam name="T">The type of the entity that has to be gotten</typeparam>
        /// <param name="predicate">The predicate specifying how to retrieve the entities.</param>
        /// <returns>Returns a list of objects retreived by the predicate provided. This method is quite sensitive. Make sure the predicate provided actually matches the object being queried!</returns>
        IList<T> Search<T>(Expression<Func<T, bool>> predicate = null) where T : class;

        /// <summary>
        /// Deletes a single user from the database.
        /// </summary>
        /// <param name="username">The username on which the user is keyed</param>
        void DeleteDomainUser(string username);

        /// <summary>
        /// Deletes a role from the database.
        /// </summary>
        /// <param name="rolename">The rolename on which the role is keyed</param>
        void DeleteDomainRole(string rolename);

        /// <summary>
        /// Deletes profile data from the database.
        /// </summary>
        /// <param name="userNames">The profiles to be deleted</param>
        /// <param name="applicationName">The application the profiles belong to</param>
        void DeleteProfiles(string[] userNames, string applicationName);

        /// <summary>
        /// Executes an SQL Command directly on the DB.
        /// </summary>
        /// <param name="sqlCommand">The SQL command to be executed</param>
        /// <param name="parameters">The values of its parameters @p0, @p1, ...</param>
        /// <returns>The number of rows affected</returns>
        int ExecuteSql(string sqlCommand, params object[] parameters);


        /// <summary>
        /// Retrieves objects from the db. 
        /// Returns a list of objects specified by the Type of the list of objects to be retrieved from the DB.
        /// </summary>
        /// <typeparam name="T">Type of the list of objects to be retrieved from the db</typeparam>
        /// <param name="sqlCommand">The SQL query.</param>
        /// <returns>List of objects specified by the type parameter</returns>
        IList<T> RetrieveEntitiesFromDatabase<T>(string sqlCommand)
                where T : class;
    }
}
