/*
 * Reads, uploads and clears employee photos. Each action runs inside
 * ApiControllerHelper.ExceptionHelper, takes the requester id that TokenAuthorizer put into
 * Request.Properties, opens its own connection to load the employee and verify a permission at the
 * employee's home location, and closes that connection before any file transfer or update. Image
 * bytes move through SystemService.mMediator's PullFile and PushFile, keyed by employee id and a
 * timestamp in ticks. GET pulls by the stored ImageUpdated value, POST stores under a new
 * timestamp and writes it to ImageUpdated, and DELETE only sets ImageUpdated to null through
 * EmployeeServiceUpdater.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Results;
using Common;
using ToolControlService.UpdateManagers;
using ToolControlDatabase;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlService.Web_Service.Models;
using ToolControlDatabase.Getters;
using ToolControlOperations.FileTransfer;

namespace ToolControlService.Web_Service.Controllers
{
    /// <summary>
    /// A Controller for managing employee photos.
    /// </summary>
    [TokenAuthorizer]
    public class EmployeePhotoController : ApiController
    {
        /// <summary>
        /// Gets an employee's photo
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.ExceptionHelper(Request, () =>
            {
                DbConnectionStringBuilder connectionString = SystemService.Mediator_AdminInterface.DbConnectionString;
                WcfEmployee employee;
                // A missing token employee id stops the request before any database work; the
                // value found is later cast to int for the permission check.
                if (!Request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out var requesterIdObject))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralException,
                        ConditionLocations.ApiEmployeePhotoGet, "Employee not authorized for action"));
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(connectionString))
                {
                    dbConnection.Open();
                    employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(id);
                    // An employee whose ImageUpdated has no value is treated as having no photo,
                    // and gets the same error as an unknown id.
                    if (employee == null || !employee.ImageUpdated.HasValue)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.StringFailure,
                            ConditionLocations.ApiEmployeePhotoGet, "invalid employee id"));
                    }
                    // Read permission is checked at the employee's home location, which is why the
                    // employee must be loaded first.
                    ApiControllerHelper.VerifyPermissions(dbConnection, (int)requesterIdObject, Permissions.Read, employee.HomeLocationId);
                }

                // The file is requested by employee id and the ImageUpdated ticks, the same pair
                // POST uses when storing, so after a replacement the newer timestamp is fetched.
                var file = SystemService.mMediator.PullFile(new WcfFileTransferRequest
                {
                    TypeIndex = id, Type = FileTypes.EmployeeImage,
                    TimeStampTicks = employee.ImageUpdated.Value.Ticks
                });
                try
                {
                    var result = new HttpResponseMessage(HttpStatusCode.OK);
                    using (var memStream = new MemoryStream())
                    {
                        // Copying into a MemoryStream buffers the whole image, so the pulled
                        // stream can be disposed in the finally block while the response keeps its
                        // own byte array.
                        file.CopyTo(memStream);
                        result.Content = new ByteArrayContent(memStream.ToArray());
                    }

                    // The file name is built from the same id and ticks, so it changes whenever
                    // the photo is replaced.
                    result.Content.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("inline")
                        {
                            FileName = FileTypesLocator.GetEmployeeImageFileName(id, employee.ImageUpdated.Value.Ticks)
                        };

                    result.Content.Headers.ContentType =
                        new MediaTypeHeaderValue("image/jpeg");
                    return result;
                }
                finally
                {
                    // Runs whether the copy succeeds or throws, releasing the pulled stream either
                    // way.
                    file?.Dispose();
                }
            }, new MediaTypeHeaderValue("image/jpeg"));
        }

        /// <summary>
        /// Uploads a new photo, taking the first section of a multipart request body as the image.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage Post(int id)
        {
            return ApiControllerHelper.ExceptionHelper(Request, () => {
                DbConnectionStringBuilder connectionString = SystemService.Mediator_AdminInterface.DbConnectionString;
                WcfEmployeeUpdate employeeUpdate;
                if (!Request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out var requesterIdObject))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralException,
                        ConditionLocations.ApiEmployeePhotoPost, "Employee not authorized for action"));
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(connectionString))
                {
                    dbConnection.Open();
                    // The update wrapper is loaded rather than the bare employee because
                    // EmployeeServiceUpdater takes a WcfEmployeeUpdate later in this action.
                    employeeUpdate = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(id);
                    if (employeeUpdate == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralValueOutOfRange,
                            ConditionLocations.ApiEmployeePhotoPost, "Invalid employee ID"));
                    }
                    // Write permission is required at the employee's home location before the body
                    // is read.
                    ApiControllerHelper.VerifyPermissions(dbConnection, (int)requesterIdObject, Permissions.Write, employeeUpdate.Employee.HomeLocationId);
                }

                var streamProvider = new MultipartMemoryStreamProvider();
                // AsyncUtil.RunSync blocks on the async multipart read because this action is
                // synchronous.
                AsyncUtil.RunSync(() => Request.Content.ReadAsMultipartAsync(streamProvider));
                // Only the first multipart section is read; any later sections are ignored.
                using (var fileStream = AsyncUtil.RunSync(() => streamProvider.Contents[0].ReadAsStreamAsync()))
                {
                    if (fileStream != null)
                    {                    
                        // The timestamp is trimmed to whole seconds, and that one value feeds both
                        // the file key and ImageUpdated, keeping the two identical.
                        var dateTimeNow = DateTimeTrimmer.TrimToSeconds(DateTime.UtcNow);
                        var request = new WcfFileTransferRequest
                        {
                            Type = FileTypes.EmployeeImage, TimeStampTicks = dateTimeNow.Ticks, TypeIndex = id
                        };
                        // The file is pushed before ImageUpdated changes, so the employee record
                        // is only pointed at the new timestamp after the push call returns.
                        SystemService.mMediator.PushFile(fileStream, request);
                        employeeUpdate.Employee.ImageUpdated = dateTimeNow;
                        EmployeeServiceUpdater updateManager = new EmployeeServiceUpdater(employeeUpdate);
                        // The updater runs through the mediator under the requester's id.
                        SystemService.mMediator.ExecuteUpdater(updateManager, (int)requesterIdObject);
                        return new HttpResponseMessage(HttpStatusCode.OK);
                    }

                    // Reached only when the stream from the first section is null.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralValueOutOfRange,
                        ConditionLocations.ApiEmployeePhotoPost, "Could not read file properly"));
                }
            });
        }
        
        /// <summary>
        /// Deletes an employee's photo.
        /// </summary>
        [HttpDelete]
        public HttpResponseMessage Delete(int id)
        {         
            return ApiControllerHelper.ExceptionHelper(Request, () =>
            {
                DbConnectionStringBuilder connectionString = SystemService.Mediator_AdminInterface.DbConnectionString;
                WcfEmployeeUpdate employeeUpdate;
                DateTime? oldImageTime;
                
                if (!Request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out var requesterIdObject))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralException,
                        ConditionLocations.ApiEmployeePhotoDelete, "Employee not authorized for action"));
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(connectionString))
                {
                    dbConnection.Open();
                    employeeUpdate = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(id);
                    if (employeeUpdate == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralValueOutOfRange,
                            ConditionLocations.ApiEmployeePhotoDelete, "Invalid employee ID"));
                    }
                    ApiControllerHelper.VerifyPermissions(dbConnection, (int)requesterIdObject, Permissions.Write, employeeUpdate.Employee.HomeLocationId);
                    // The current ImageUpdated is read so an employee without a photo is rejected
                    // instead of being updated.
                    oldImageTime = employeeUpdate.Employee.ImageUpdated;
                    if (!oldImageTime.HasValue)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.StringFailure,
                            ConditionLocations.ApiEmployeePhotoDelete, "Employee does not have an image"));
                    }
                }
                // Deletion only clears ImageUpdated through the updater and makes no file-transfer
                // call; success returns 204 No Content.
                employeeUpdate.Employee.ImageUpdated = null;
                EmployeeServiceUpdater updateManager = new EmployeeServiceUpdater(employeeUpdate);
                SystemService.mMediator.ExecuteUpdater(updateManager, (int)requesterIdObject);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            });
        }

        public static string GetDocumentation()
        {
            return "The ApiEmployeePhoto controller allows for the management of employee photos.";
        }
    }
}
