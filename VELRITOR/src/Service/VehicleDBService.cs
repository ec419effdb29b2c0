/*
 * Reads and writes vehicle rows, each joined to its owning customer, in a SQL Server database.
 * Every read builds a SELECT from Columns and join, gets a reader from dbService and maps each row
 * through createModelFromReader. Writes validate first, then open their own connection and
 * transaction. AddNew takes its id from a counter table through getNextId before inserting, and
 * Update rewrites the row and then deletes the vehicle's lnflag and VehQualifiers rows. The static
 * helpers copy fields from a dynamic request object onto a Vehicle before it reaches AddNew or
 * Update.
 */
using VELRITOR.Infrastructure;
using VELRITOR.Infrastructure.Validators;
using VELRITOR.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;



namespace VELRITOR.Service
{
    public class VehicleDBService : IVehicleDBService
    {
        /// <summary>
        /// Supplies the readers used by the queries, the connections used by the writes, and the
        /// search clause builder.
        /// </summary>
        private IDBService dbService;
        /// <summary>
        /// Used here only as the second argument to validator.Validate on every write.
        /// </summary>
        private ReadWriteDBService<Customer> svcCustomer;
        private IModelValidator validator;

        /// <summary>
        /// Serves both as the select list for every query and as the column list handed to
        /// AppendSearchClauseToCommand. createModelFromReader looks up each of these names by
        /// ordinal, so removing one breaks mapping for every query.
        /// </summary>
        public const string Columns =
    "[plate],[unitno],[year],[make],[model],[vin],company,fname,lname,V.[cusid],V.[vehid],[odometer] " +
    ",[doors] " +
    ",[colour] " +
    ",[transmission] " +
    ",[driver] " +
    ",[chkKM] " +
    ",[ac] " +
    ",[AAIAcarID] " +
    ",[engsize] " +
    ",[StateProv],V.[TStamp]  ,[alldatacarid] ";

        /// <summary>
        /// The inner join means a vehicle whose cusid matches no customer row is never returned by
        /// any query here.
        /// </summary>
        string join = " FROM VEHICLE V INNER JOIN CUSTOMER C ON V.Cusid = C.cusid ";

        public VehicleDBService(IDBService Service,
            ReadWriteDBService<Customer> customerService,
            IModelValidator Validator)
        {
            svcCustomer = customerService;
            dbService = Service;
            validator = Validator;
        }

        public async Task<IEnumerable<Vehicle>> GetNewest(int count)
        {
            // count is an int, so interpolating it cannot add anything but a number. Ordering by
            // VEHID descending lists the highest ids first, and getNextId only ever increases
            // them.
            string sql = $"SELECT TOP {count} {Columns} {join} ORDER BY VEHID DESC";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = sql;

            List<Vehicle> resultSet = new List<Vehicle>();

            using (var dataReader = await dbService.GetReader(cmd))
            {
                while (dataReader.Read())
                {
                    resultSet.Add(createModelFromReader(dataReader));
                }
            }
            return resultSet;
        }

        public async Task<IEnumerable<Vehicle>> Search(string searchString, int count = 10)
        {
            List<Vehicle> resultSet = new List<Vehicle>();

            // The statement ends in a bare WHERE, so it is valid only once
            // AppendSearchClauseToCommand has appended the predicates.
            string sql = $"SELECT TOP {count} {Columns} {join} WHERE ";

            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = sql;

            dbService.AppendSearchClauseToCommand(searchString, Columns, cmd);

            using (var dataReader = await dbService.GetReader(cmd))
            {
                while (dataReader.Read())
                {
                    resultSet.Add(createModelFromReader(dataReader));
                }
            }
            return resultSet;
        }

        public async Task<Vehicle> GetById(int id)
        {
            SqlCommand cmd = new SqlCommand();
            string sql = $"SELECT {Columns} {join} WHERE V.vehid = @vid";
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@vid", id);
            using (var dataReader = await dbService.GetReader(cmd))
            {
                // Only the first row is mapped. A missing id yields null rather than an exception.
                if (dataReader.Read())
                {
                    return createModelFromReader(dataReader);
                }
                else
                {
                    return null;
                }
            }
        }

        public async Task<Vehicle> AddNew(Vehicle newVehicle)
        {
            // Validation runs before any connection is opened, so a rejected vehicle costs no
            // database work.
            validator.Validate(newVehicle, svcCustomer);
            
            using (SqlConnection conn = dbService.CreateConnection())
            {
                await conn.OpenAsync();
                using (SqlTransaction t = conn.BeginTransaction())
                {
                    // The id is taken inside the same transaction as the insert, so the counter
                    // increment commits or rolls back with it. It is assigned to newVehicle before
                    // createCommand builds @id, so the order of these two lines matters. If the
                    // insert then fails, newVehicle still carries the number.
                    newVehicle.Id = await getNextId(conn, t);
                    using (SqlCommand cmd = createCommand(newVehicle))
                    {
                        cmd.CommandText = createVehicleInsertSQL();
                        cmd.Connection = conn;
                        cmd.Transaction = t;
                        await cmd.ExecuteNonQueryAsync();
                        // Without this commit, disposing the transaction at the end of the using
                        // block rolls back both the counter increment and the insert.
                        t.Commit();
                    }
                }
            }
            return newVehicle;
        }

        public async Task Update(Vehicle updateVehicle)
        {
            validator.Validate(updateVehicle, svcCustomer);
            // The check follows validation, so a validation failure is reported ahead of a missing
            // id.
            if (updateVehicle.Id == 0)
            {
                throw new ApplicationException("Missing Vehicle ID.");
            }
            using (SqlConnection conn = dbService.CreateConnection())
            {
                await conn.OpenAsync();
                using (SqlTransaction t = conn.BeginTransaction())
                {
                    using (SqlCommand cmd = createCommand(updateVehicle))
                    {
                        cmd.CommandText = createUpdateVehicleSQL();
                        cmd.Connection = conn;
                        cmd.Transaction = t;
                        await cmd.ExecuteNonQueryAsync();
                        // The vehicle parameters are dropped so that the two DELETE statements
                        // below run with only @vehid on the same command, connection and
                        // transaction.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@vehid", updateVehicle.Id);
                        // clear any Vehicle flags
                        cmd.CommandText = "DELETE FROM lnflag WHERE Type = 4 AND id = @vehid";
                        // This removes only lnflag rows whose Type is 4 and whose id equals this
                        // vehicle's id.
                        await cmd.ExecuteNonQueryAsync();
                        // Clear vehicle qualifiers
                        cmd.CommandText = "DELETE FROM VehQualifiers WHERE vehid = @vehid";
                        await cmd.ExecuteNonQueryAsync();
                        // The update and both deletes commit together, or none of them do if any
                        // statement throws first.
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Increments the counter in the vehid table and returns the new value through the OUTPUT
        /// clause in a single statement. For example, a stored 41 becomes 42 and 42 is returned,
        /// and a NULL counts as 0, so it returns 1. If the table has no rows, ExecuteScalar returns
        /// null and Convert.ToInt32 turns that into 0.
        /// </summary>
        private async Task<int> getNextId(SqlConnection conn, SqlTransaction Transaction)
        {
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE vehid SET vehid=  isnull(vehid, 0) + 1 output inserted.vehid";
                cmd.Transaction = Transaction;
                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// The direct casts require the columns to come back as int or short. A NULL in year,
        /// chkkm, odometer, tstamp, vehid or cusid throws InvalidCastException. Only alldatacarid
        /// is checked for DBNull, which becomes an empty string. The other string fields go through
        /// ToString, so a NULL there becomes an empty string too. The Owner receives only the four
        /// customer columns in the select list.
        /// </summary>
        private Vehicle createModelFromReader(System.Data.IDataReader dataReader)
        {
            return new Vehicle()
            {
                Id = (int)dataReader.GetValue(dataReader.GetOrdinal("vehid")),
                VIN = dataReader.GetValue(dataReader.GetOrdinal("vin")).ToString(),
                Year = (short)dataReader.GetValue(dataReader.GetOrdinal("year")),
                Make = dataReader.GetValue(dataReader.GetOrdinal("make")).ToString(),
                Model = dataReader.GetValue(dataReader.GetOrdinal("model")).ToString(),
                Plate = dataReader.GetValue(dataReader.GetOrdinal("plate")).ToString(),
                UnitNumber = dataReader.GetValue(dataReader.GetOrdinal("unitno")).ToString(),
                AAIACarID = dataReader.GetValue(dataReader.GetOrdinal("aaiacarid")).ToString(),
                AC = dataReader.GetValue(dataReader.GetOrdinal("ac")).ToString(),
                AlldataCarID = (dataReader.IsDBNull(dataReader.GetOrdinal("alldatacarid"))) ? "" : dataReader.GetValue(dataReader.GetOrdinal("alldatacarid")).ToString(),
                Colour = dataReader.GetValue(dataReader.GetOrdinal("colour")).ToString(),
                Doors = dataReader.GetValue(dataReader.GetOrdinal("doors")).ToString(),
                Driver = dataReader.GetValue(dataReader.GetOrdinal("driver")).ToString(),
                Engine = dataReader.GetValue(dataReader.GetOrdinal("engsize")).ToString(),
                KM = ((short)dataReader.GetValue(dataReader.GetOrdinal("chkkm"))) != 0,
                Odometer = (int)dataReader.GetValue(dataReader.GetOrdinal("odometer")),
                Province = dataReader.GetValue(dataReader.GetOrdinal("stateprov")).ToString(),
                Transmission = dataReader.GetValue(dataReader.GetOrdinal("transmission")).ToString(),
                TStamp = (int)dataReader.GetValue(dataReader.GetOrdinal("tstamp")),
                Owner = new Customer()
                {
                    Id = ((int)dataReader.GetValue(dataReader.GetOrdinal("cusid"))),
                    Company = dataReader.GetValue(dataReader.GetOrdinal("company")).ToString(),
                    FirstName = dataReader.GetValue(dataReader.GetOrdinal("fname")).ToString(),
                    LastName = dataReader.GetValue(dataReader.GetOrdinal("lname")).ToString()
                }
            };
        }

        /// <summary>
        /// Builds the parameter set shared by the insert and the update. Each string is passed
        /// through Left with a per-field length. Owner?.Id turns a missing owner into a null value
        /// rather than an exception at this point. Because the method reads newVehicle.Id, AddNew
        /// must set the id before calling it.
        /// </summary>
        private SqlCommand createCommand(Vehicle newVehicle)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Parameters.AddWithValue("@plate", newVehicle.Plate.Left(10));
            cmd.Parameters.AddWithValue("@odometer", newVehicle.Odometer);
            cmd.Parameters.AddWithValue("@make", newVehicle.Make.Left(15));
            cmd.Parameters.AddWithValue("@model", newVehicle.Model.Left(15));
            cmd.Parameters.AddWithValue("@year", newVehicle.Year);
            cmd.Parameters.AddWithValue("@doors", newVehicle.Doors.Left(10));
            cmd.Parameters.AddWithValue("@colour", newVehicle.Colour.Left(10));
            cmd.Parameters.AddWithValue("@transmission", newVehicle.Transmission.Left(15));
            cmd.Parameters.AddWithValue("@vin", newVehicle.VIN.Left(25));
            cmd.Parameters.AddWithValue("@driver", newVehicle.Driver.Left(25));
            cmd.Parameters.AddWithValue("@cusid", newVehicle.Owner?.Id);
            // chkKm and chkMiles are always opposites. KM true gives 1 and 0, and KM false gives 0
            // and 1.
            cmd.Parameters.AddWithValue("@chkKm", newVehicle.KM ? 1 : 0);
            cmd.Parameters.AddWithValue("@chkMiles", newVehicle.KM ? 0 : 1);
            cmd.Parameters.AddWithValue("@id", newVehicle.Id);
            cmd.Parameters.AddWithValue("@ac", newVehicle.AC.Left(15));
            cmd.Parameters.AddWithValue("@aaiacarid", newVehicle.AAIACarID.Left(50));
            cmd.Parameters.AddWithValue("@enginesize", newVehicle.Engine.Left(25));
            cmd.Parameters.AddWithValue("@unitnumber", newVehicle.UnitNumber.Left(20));
            cmd.Parameters.AddWithValue("@province", newVehicle.Province.Left(5));
            cmd.Parameters.AddWithValue("@alldatacarid", newVehicle.AlldataCarID.Left(50));
            return cmd;
        }

        private string createUpdateVehicleSQL()
        {
            // tStamp is set to a new random integer from 0 to 9999 on each update, the same
            // expression the insert uses.
            return @"UPDATE vehicle SET
                    plate = @plate,
                    year = @year,
                    make = @make,
                    model = @model,
                    vin = @vin,
                    odometer = @odometer,
                    doors = @doors,
                    colour = @colour,
                    transmission = @transmission,
                    driver = @driver,
                    cusid = @cusid,
                    chkKm = @chkKm,
                    chkMiles = @chkMiles,
                    ac = @ac,
                    aaiacarid = @aaiacarid,
                    engsize = @enginesize,
                    unitno = @unitnumber,
                    stateprov = @province,
                    alldatacarid = @alldatacarid,
                    tStamp = (select cast(rand() * 10000 AS INT))
                    WHERE vehid = @id";
        }
        private string createVehicleInsertSQL()
        {
            // Only the parameterised columns come from the vehicle. Every other column gets a
            // fixed literal, GETDATE() or a value looked up at insert time. vehlabrate is copied
            // from the owning customer's labrate. avgyearval comes from pmsettings. emailpmrem
            // becomes 1 when the emailpmreminders setting is the string 'true' and 0 otherwise.
            // pmid and DrivingCondition fall back to 0 through isnull when no matching row is
            // found.
            return @"INSERT INTO [vehicle]
           ([plate]
           ,[odometer]
           ,[make]
           ,[model]
           ,[year]
           ,[doors]
           ,[colour]
           ,[transmission]
           ,[vin]
           ,[driver]
           ,[cusid]
           ,[chkKM]
           ,[chkMiles]
           ,[lastserviced]
           ,[chkVehRem]
           ,[vehremdate]
           ,[chkCYCrem]
           ,[cycremlstserve]
           ,[cycremdaysprior]
           ,[cycremnote]
           ,[chkenvrem]
           ,[envlasttest]
           ,[envremdayslasttest]
           ,[envremnote]
           ,[vehid]
           ,[misc]
           ,[ac]
           ,[AAIAcarID]
           ,[vehlabrate]
           ,[engsize]
           ,[RegMailMSG]
           ,[unitno]
           ,[vehremnote]
           ,[CycMailMSG]
           ,[EnvMailMSG]
           ,[HN1]
           ,[HN2]
           ,[HN3]
           ,[HN4]
           ,[HN5]
           ,[HN6]
           ,[HN7]
           ,[HN8]
           ,[HN9]
           ,[HN10]
           ,[VehMitchellId]
           ,[StateProv]
           ,[TStamp]
           ,[pmid]
           ,[avgyearval]
           ,[alldatacarid]
           ,[emailpmrem]
           ,[DrivingCondition])
     VALUES
           (@plate
           ,@odometer
           ,@make
           ,@model
           ,@year
           ,@doors
           ,@colour
           ,@transmission
           ,@vin
           ,@driver
           ,@cusid
           ,@chkKM
           ,@chkMiles
           ,'1899-12-31 00:00:00' 
           ,0
           ,GETDATE()
           ,0
           ,0
           ,0
           ,''
           ,0
           ,GETDATE()
           ,0
           ,''
           ,@id
           ,''
           ,@ac
           ,@aaiacarid
           ,(SELECT labrate FROM customer WHERE cusid = @cusid)
           ,@engineSize
           ,''
           ,@unitNumber
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,''
           ,0
           ,@Province
           ,(select cast(rand() * 10000 AS INT))
           ,(select isnull((SELECT id FROM [pmsettings] inner join pmheader p on p.id = p.id  where sname = 'adddefplannewveh' and svalue='true' and isdefault = 1), 0) )
           ,(SELECT svalue FROM pmsettings WHERE sname='avgyearval')
           ,@alldatacarid
           ,(SELECT case when svalue = 'true' then 1 else 0 end FROM pmsettings WHERE sname='emailpmreminders')
           ,(select isnull((SELECT DrivingCondition FROM [pmsettings] inner join pmheader p on p.id = p.id  where sname = 'adddefplannewveh' and svalue='true' and isdefault = 1), 0)) 
            )";
        }

        #region Static Methods for VELNOREL webreq hack
        public static Vehicle CreateVehicleFromDynamic(dynamic vehicleRequest)
        {
            var vehicle = new Vehicle();
            vehicle.Id = vehicleRequest.id.ToString() == string.Empty ? 0 : vehicleRequest.id;
            vehicle.Year = vehicleRequest.year.ToString() == string.Empty ? 0 : vehicleRequest.year;
            vehicle.Make = vehicleRequest.make;
            vehicle.Model = vehicleRequest.model;
            vehicle.Plate = vehicleRequest.plate;
            vehicle.VIN = vehicleRequest.vin;
            vehicle.AAIACarID = vehicleRequest.aaiaCarId;
            vehicle.AC = vehicleRequest.ac;
            vehicle.AlldataCarID = vehicleRequest.alldataCarId;
            vehicle.Colour = vehicleRequest.colour;
            vehicle.Doors = vehicleRequest.doors;
            vehicle.Driver = vehicleRequest.driver;
            vehicle.Engine = vehicleRequest.engine;
            // For example, an empty km gives false, while "true" or "False" goes through
            // Convert.ToBoolean.
            vehicle.KM = vehicleRequest.km.ToString() == string.Empty ? false : Convert.ToBoolean(vehicleRequest.km);
            vehicle.Odometer = vehicleRequest.odometer.ToString() == string.Empty ? 0 : vehicleRequest.odometer;
            vehicle.Province = vehicleRequest.province;
            vehicle.Transmission = vehicleRequest.transmission;
            vehicle.UnitNumber = vehicleRequest.unitNumber;
            vehicle.Owner = new Customer();
            vehicle.Owner.Id = vehicleRequest.ownerId;
            return vehicle;
        }
        /// <summary>
        /// Both guards run before any field is copied, so a mismatched id or owner leaves vehicle
        /// unchanged. Id and Owner are never overwritten here. The casts to int require the
        /// request's id and ownerId to convert to int at runtime.
        /// </summary>
        public static void UpdateVehicleFromDynamic(dynamic vehicleRequest, Vehicle vehicle)
        {
            if (vehicle.Id != (int)vehicleRequest.id) throw new ApplicationException("Invalid Vehicle Id");
            if (vehicle.Owner.Id != (int)vehicleRequest.ownerId) throw new ApplicationException("Invalid Owner Id");
            vehicle.Year = vehicleRequest.year.ToString() == string.Empty ? 0 : vehicleRequest.year;
            vehicle.Make = vehicleRequest.make;
            vehicle.Model = vehicleRequest.model;
            vehicle.Plate = vehicleRequest.plate;
            vehicle.VIN = vehicleRequest.vin;
            vehicle.AAIACarID = vehicleRequest.aaiaCarId;
            vehicle.AC = vehicleRequest.ac;
            vehicle.AlldataCarID = vehicleRequest.alldataCarId;
            vehicle.Colour = vehicleRequest.colour;
            vehicle.Doors = vehicleRequest.doors;
            vehicle.Driver = vehicleRequest.driver;
            vehicle.Engine = vehicleRequest.engine;
            vehicle.KM = vehicleRequest.km.ToString() == string.Empty ? false : Convert.ToBoolean(vehicleRequest.km);
            vehicle.Odometer = vehicleRequest.odometer.ToString() == string.Empty ? 0 : vehicleRequest.odometer;
            vehicle.Province = vehicleRequest.province;
            vehicle.Transmission = vehicleRequest.transmission;
            vehicle.UnitNumber = vehicleRequest.unitNumber;
        }
        #endregion

        public async Task<IEnumerable<Vehicle>> GetVehiclesByCustomer(int customerId)
        {
            // The filter uses the customer table's cusid, which the join makes equal to the
            // vehicle's.
            string sql = $"SELECT {Columns} {join} WHERE c.cusid = @customerId ORDER BY VEHID DESC";
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@customerId", customerId);
            List<Vehicle> resultSet = new List<Vehicle>();

            using (var dataReader = await dbService.GetReader(cmd))
            {
                while (dataReader.Read())
                {
                    resultSet.Add(createModelFromReader(dataReader));
                }
            }
            return resultSet;
        }

        public async Task<IEnumerable<Vehicle>> SearchVehiclesByCustomer(int customerId, string searchString)
        {
            // The open parenthesis keeps the appended search predicates grouped under the customer
            // filter. The search clause ends with its ORDER BY, so the closing one goes in before it.
            string sql = $"SELECT {Columns} {join} WHERE c.cusid = @customerId AND ( ";

            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = sql;
            dbService.AppendSearchClauseToCommand(searchString, Columns, cmd);
            // For example, if the text ends with "AND ( plate LIKE @p ORDER BY vehid", it becomes
            // "AND ( plate LIKE @p) ORDER BY vehid". If " ORDER BY " is absent, LastIndexOf
            // returns -1 and Insert throws ArgumentOutOfRangeException.
            cmd.CommandText = cmd.CommandText.Insert(cmd.CommandText.LastIndexOf(" ORDER BY "), ")");
            // The parameter is added after the search clause so that the clause's own parameters
            // stay on the command and @customerId joins them.
            cmd.Parameters.AddWithValue("@customerId", customerId);

            List<Vehicle> resultSet = new List<Vehicle>();
            using (var dataReader = await dbService.GetReader(cmd))
            {
                while (dataReader.Read())
                {
                    resultSet.Add(createModelFromReader(dataReader));
                }
            }
            return resultSet;
        }
    }
}
