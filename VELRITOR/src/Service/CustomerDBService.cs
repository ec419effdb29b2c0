/*
 * Reads and writes customer rows in a SQL Server database and maps them to Customer objects. Read
 * methods build a SELECT over the Columns list, get a reader from the injected IDBService and map
 * each row through createModelFromReader. AddNew and Update validate the model first, then open
 * their own connection and transaction. AddNew takes the next id from a counter table, inserts the
 * customer and seeds its discount levels, while Update rewrites the editable columns and clears
 * flag rows; each commits only after all its statements succeed. Two static helpers copy fields
 * from a dynamic request into a Customer before these writes.
 */
namespace VELRITOR.Service
{
    using VELRITOR.Infrastructure.Validators;
    using VELRITOR.Model;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Data;
    using System.Threading.Tasks;
    using Infrastructure;

    /// <summary>
    /// Read paths go through dbService.GetReader with a bare SqlCommand, while write paths open a
    /// connection from dbService.CreateConnection and attach every command to it and to one
    /// transaction themselves.
    /// </summary>
    public class CustomerDBService : ReadWriteDBService<Customer>
    {
        /// <summary>
        /// The columns to select when querying the database for a <see cref="Customer"/>
        /// </summary>
        public const string Columns = @"company,lname, fname,street, city, province, postal, email, btel, abtel, htel, ahtel, custType, cusid, TStamp ";

        /// <summary>
        /// The Database Service Read Only
        /// </summary>
        private IDBService dbService;

        /// <summary>
        /// The validator
        /// </summary>
        private IModelValidator validator;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomerDBService"/> class.
        /// </summary>
        /// <param name="Service">The service.</param>
        /// <param name="Validator">The validator.</param>
        public CustomerDBService(IDBService Service, IModelValidator Validator)
        {
            // The arguments are stored without null checks, so a null only surfaces on the first
            // call that uses it.
            this.validator = Validator;
            this.dbService = Service;
        }

        /// <summary>
        /// Gets the newest customers from the database
        /// </summary>
        /// <param name="count">
        /// The number of <see cref="Customer"/> records to retrieve
        /// </param>
        /// <returns>
        /// The <see cref="Customer"/> records that were found, in decreasing order of primary key
        /// </returns>
        public async Task<IEnumerable<Customer>> GetNewest(int count)
        {
            // count is an int, so formatting it straight into TOP cannot carry any text other than
            // digits and a sign. With count 5 the query returns the five rows with the highest
            // cusid; with 0 it returns none and the method yields an empty list.
            var sql = string.Format("SELECT TOP {0} {1} FROM customer ORDER BY cusid DESC", count, Columns);

            using (var cmd = new SqlCommand())
            {
                cmd.CommandText = sql;

                return await this.createListFromCommand(cmd);
            }
        }

        /// <summary>
        /// Searches the specified search string.
        /// </summary>
        /// <param name="searchString">The search string.</param>
        /// <param name="count">The count.</param>
        /// <returns>The <see cref="Customer"/> records that matched the search term, up to <paramref name="count"/></returns>
        public async Task<IEnumerable<Customer>> Search(string searchString, int count = 10)
        {
            // The text deliberately ends with WHERE and is not runnable yet: the condition has to
            // be appended by AppendSearchClauseToCommand before the command is executed.
            var sql = string.Format("SELECT TOP {0} {1} FROM CUSTOMER WHERE ", count, Columns);

            using (var cmd = new SqlCommand())
            {
                cmd.CommandText = sql;

                // This must run after CommandText is set, since it completes the clause that line
                // left open; searchString is handed to the service, not placed into the SQL here.
                dbService.AppendSearchClauseToCommand(searchString, Columns, cmd);

                return await this.createListFromCommand(cmd);
            }
        }

        /// <summary>
        /// Gets the by identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The <see cref="Customer"/> that was found with the provided primary key, otherwise null</returns>
        public async Task<Customer> GetById(int id)
        {
            var sql = string.Format("SELECT {0} FROM CUSTOMER WHERE cusid = @vid", Columns);

            using (var cmd = new SqlCommand())
            {
                cmd.CommandText = sql;
                // The id goes in as a parameter, so the SQL text is the same for every lookup.
                cmd.Parameters.AddWithValue("@vid", id);

                using (var dataReader = await dbService.GetReader(cmd))
                {
                    // Only the first row is mapped; cusid is expected to be unique, and any
                    // further rows would be ignored.
                    if(dataReader.Read()) return createModelFromReader(dataReader);
                }
                // Reached when the reader has no row, and only after the reader has been disposed
                // by the using block.
                return null;
            }
        }

        /// <summary>
        /// Creates the list from command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns></returns>
        private async Task<IEnumerable<Customer>> createListFromCommand(SqlCommand cmd)
        {
            // An empty result gives an empty list, never null, so callers can enumerate the result
            // without checking.
            var customers = new List<Customer>();

            using (var dataReader = await dbService.GetReader(cmd))
            {
                while (dataReader.Read())
                {
                    customers.Add(createModelFromReader(dataReader));
                }
            }

            return customers;
        }

        /// <summary>
        /// Creates the model from reader.
        /// </summary>
        /// <param name="dataReader">The data reader.</param>
        /// <returns></returns>
        private Customer createModelFromReader(IDataReader dataReader)
        {
            // Each field is looked up by column name, so the order of Columns does not matter.
            // Text columns use ToString, which turns a database null into an empty string, but
            // cusid and TStamp are cast to int and throw if the column is null or not an int.
            return new Customer()
            {
                Id = (int)dataReader.GetValue(dataReader.GetOrdinal("cusid")),
                Company = dataReader.GetValue(dataReader.GetOrdinal("company")).ToString(),
                FirstName = dataReader.GetValue(dataReader.GetOrdinal("fname")).ToString(),
                LastName = dataReader.GetValue(dataReader.GetOrdinal("lname")).ToString(),
                Street = dataReader.GetValue(dataReader.GetOrdinal("street")).ToString(),
                City = dataReader.GetValue(dataReader.GetOrdinal("city")).ToString(),
                Province = dataReader.GetValue(dataReader.GetOrdinal("province")).ToString(),
                Postal = dataReader.GetValue(dataReader.GetOrdinal("postal")).ToString(),
                Email = dataReader.GetValue(dataReader.GetOrdinal("email")).ToString(),
                BusinessTelephone =
                    dataReader.GetValue(dataReader.GetOrdinal("abtel")) +
                    dataReader.GetValue(dataReader.GetOrdinal("btel")).ToString(),
                HomeTelephone =
                    dataReader.GetValue(dataReader.GetOrdinal("ahtel")) +
                    dataReader.GetValue(dataReader.GetOrdinal("htel")).ToString(),
                CustomerType = dataReader.GetValue(dataReader.GetOrdinal("custType")).ToString(),
                TStamp = (int)dataReader.GetValue(dataReader.GetOrdinal("TStamp"))
            };

        }

        /// <summary>
        /// Adds the new.
        /// </summary>
        /// <param name="newCustomer">The new customer.</param>
        /// <returns></returns>
        public async Task<Customer> AddNew(Customer newCustomer)
        {
            // Validation runs before the id counter is touched, so a rejected customer does not
            // use up an id.
            this.validator.Validate(newCustomer);

            using (var conn = this.dbService.CreateConnection())
            {
                await conn.OpenAsync();

                using (var t = conn.BeginTransaction())
                {
                    // The counter increment runs inside the same transaction as the inserts, so if
                    // any later step throws, disposing the uncommitted transaction rolls back the
                    // increment as well. newCustomer.Id stays set on the object even then.
                    newCustomer.Id = await getNextId(conn, t);

                    // createCommand supplies only the parameters; the SQL text, connection and
                    // transaction are attached here because a command without them cannot run in
                    // this transaction.
                    using (var cmd = this.createCommand(newCustomer))
                    {
                        cmd.CommandText = this.createCustomerInsertSQL();
                        cmd.Connection = conn;
                        cmd.Transaction = t;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Runs after the customer insert so that the seeded discount rows carry the id
                    // that was just written.
                    using (var cmd = createDiscountLevelsCommand(newCustomer))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = t;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Committing last makes the counter update, customer row and discount rows
                    // appear together or not at all.
                    t.Commit();
                }
            }

            // Returns the same instance that was passed in, now carrying the id from the counter.
            return newCustomer;
        }

        /// <summary>
        /// Creates the discounts.
        /// </summary>
        /// <param name="newCustomer">The new customer.</param>
        /// <returns></returns>
        private SqlCommand createDiscountLevelsCommand(Customer newCustomer)
        {
            var cmd = new SqlCommand();

            // Adds one row per distinct salesclass in the pricing table, each at discount level 1
            // for the new customer. If that table is empty, no rows are inserted and the statement
            // still succeeds.
            cmd.CommandText = @"INSERT INTO customerinventorydiscountLevels(salesclass,discountlevel,cusid)
                                SELECT DISTINCT salesclass, 1, @cusid
                                FROM   [SalesClassInventoryIndexPricing] ";

            // Only @cusid is set; the caller has to attach the connection and transaction before
            // executing.
            cmd.Parameters.AddWithValue("@cusid", newCustomer.Id);

            return cmd;
        }

        /// <summary>
        /// Creates the customer insert SQL.
        /// </summary>
        /// <returns></returns>
        private string createCustomerInsertSQL()
        {
            // The column list and VALUES list match by position, so adding or removing a column
            // means editing both lists at the same place. Settings come from scalar subqueries on
            // globalvars, which fail if that table holds more than one row. TStamp gets a random
            // integer from 0 to 9999, because rand() is below 1. The @ names must match those
            // added by createCommand.
            return @"INSERT INTO [dbo].[customer]
           ([company]
           ,[fname]
           ,[lname]
           ,[street]
           ,[city]
           ,[province]
           ,[postal]
           ,[openbal]
           ,[creditlimit]
           ,[chkterms]
           ,[termspercent]
           ,[netdays]
           ,[chklatepayment]
           ,[latepaymentpercent]
           ,[latepaymentafterdays]
           ,[chkCompounded]
           ,[chkRepeatCust]
           ,[discparts]
           ,[disclabour]
           ,[custtype]
           ,[lastinvoicedate]
           ,[tx1exempt]
           ,[tx2exempt]
           ,[chkCustReminder]
           ,[reminderdate]
           ,[cusid]
           ,[busx]
           ,[nuseui]
           ,[nuseti]
           ,[nuseda]
           ,[AHTEL]
           ,[htel]
           ,[abtel]
           ,[aftel]
           ,[ftel]
           ,[apager]
           ,[acell]
           ,[LabRate]
           ,[cell]
           ,[notes]
           ,[TakePaymentMethod]
           ,[pager]
           ,[TakePaymentMethodAR]
           ,[btel]
           ,[email]
           ,[adddate]
           ,[chkdealer]
           ,[misc]
           ,[baddebt]
           ,[nsfchkcount]
           ,[arnote]
           ,[DefaultDiscountLevel]
           ,[HN1]
           ,[optHOME]
           ,[HN2]
           ,[optBUS]
           ,[HN3]
           ,[optFAX]
           ,[HN4]
           ,[optCELL]
           ,[HN5]
           ,[optPager]
           ,[HN6]
           ,[optEmail]
           ,[HN7]
           ,[TF]
           ,[HN8]
           ,[HN9]
           ,[HN10]
           ,[chkSolicit]
           ,[LSIsupportEndInternal]
           ,[txtLSIInternalVersionNum]
           ,[txtLastOnlineRequest]
           ,[cmbLSIInternalPaymentType]
           ,[LSIinternalCCNumber]
           ,[LSIinternalCCEXPIREdate]
           ,[LSIinternalCCPurchAmt]
           ,[chkUseLastPaymnt]
           ,[TX1Name]
           ,[TX2Name]
           ,[TX1Amnt]
           ,[TX2Amnt]
           ,[TStamp]
           ,[active])
     VALUES
           (@company
           ,@firstName
           ,@lastName
           ,@street
           ,@city
           ,@province
           ,@postal
           ,0
           ,0
           ,(SELECT archkterms FROM globalvars)
           ,(SELECT artxttermspercent FROM globalvars)
           ,(SELECT artxtnetdays FROM globalvars)
           ,(SELECT archklatepayment FROM globalvars)
           ,(SELECT artxtlatepercent FROM globalvars)
           ,(SELECT artxtlatedays FROM globalvars)
           ,(SELECT archkcompound FROM globalvars)
           ,(SELECT CUSTrepeat FROM globalvars)
           ,0
           ,0
           ,@customerType
           ,'1899-12-30 00:00:00.000'
           ,''
           ,''
           ,0
           ,GETDATE()
           ,@cusid
           ,''
           ,'notinuse'
           ,GETDATE()
           ,GETDATE()
           ,@ahtel
           ,@htel
           ,@abtel
           ,''
           ,''
           ,''
           ,''
           ,(SELECT WOlabrate FROM globalvars)
           ,''
           ,''
           ,(SELECT defaultINVpaymentType FROM globalvars) 
           ,''
           ,'Cheque'
           ,@btel
           ,@email
           ,GETDATE()
           ,0
           ,''
           ,0
           ,0
           ,''
           ,(SELECT isnull([defaultdiscountlevel], 1) FROM [InventoryDiscountLevels])
           ,''
           ,0
           ,''
           ,1
           ,''
           ,0
           ,''
           ,0
           ,''
           ,0
           ,''
           ,0
           ,''
           ,0
           ,''
           ,''
           ,''
           ,1
           ,GETDATE()
           ,''
           ,GETDATE()
           ,''
           ,''
           ,GETDATE()
           ,0
           ,1
           ,(SELECT COMPtx1name FROM globalvars)  
           ,(SELECT COMPtx2name FROM globalvars) 
           ,(SELECT COMPtx1per FROM globalvars)   
           ,(SELECT COMPtx2per FROM globalvars)   
           ,(select cast(rand() * 10000 AS INT))
           ,1
          )";

        }

        /// <summary>
        /// Creates the create command.
        /// </summary>
        /// <param name="newCustomer">The new customer.</param>
        /// <returns>A command with the correct parameters for adding a new customer</returns>
        private SqlCommand createCommand(Customer newCustomer)
        {
            // This command is shared by the insert and the update, so its parameter names have to
            // match both SQL texts. Each text value goes through Left with its own width, for
            // example 30 for company and 10 for the first name.
            var cmd = new SqlCommand();

            cmd.Parameters.AddWithValue("@company", newCustomer.Company.Left(30));
            cmd.Parameters.AddWithValue("@firstName", newCustomer.FirstName.Left(10));
            cmd.Parameters.AddWithValue("@lastName", newCustomer.LastName.Left(20));
            cmd.Parameters.AddWithValue("@street", newCustomer.Street.Left(40));
            cmd.Parameters.AddWithValue("@city", newCustomer.City.Left(20));
            cmd.Parameters.AddWithValue("@province", newCustomer.Province.Left(5));
            cmd.Parameters.AddWithValue("@postal", newCustomer.Postal.Left(10));
            cmd.Parameters.AddWithValue("@customerType", newCustomer.CustomerType.Left(20));
            // Both statements use @cusid: the insert writes it as the new key, and the update uses
            // it in its WHERE clause.
            cmd.Parameters.AddWithValue("@cusid", newCustomer.Id);
            cmd.Parameters.AddWithValue("@ahtel", newCustomer.HomeTelephoneAreaCode.Left(4));
            cmd.Parameters.AddWithValue("@htel", newCustomer.HomeTelephoneNoAreaCode.Left(8));
            cmd.Parameters.AddWithValue("@abtel", newCustomer.BusinessTelephoneAreaCode.Left(4));
            cmd.Parameters.AddWithValue("@btel", newCustomer.BusinessTelephoneNoAreaCode.Left(8));
            cmd.Parameters.AddWithValue("@email", newCustomer.Email.Left(50));

            return cmd;

        }

        /// <summary>
        /// Updates the specified customer.
        /// </summary>
        /// <param name="customer">The customer.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationException">Missing Customer ID.</exception>
        public async Task Update(Customer customer)
        {
            this.validator.Validate(customer);

            // An id of 0 means no id was given; CreateCustomerFromDynamic maps an empty request id
            // to 0, so such a request stops here before any database work.
            if (customer.Id == 0) throw new ApplicationException("Missing Customer ID.");

            using (var conn = this.dbService.CreateConnection())
            {
                await conn.OpenAsync();

                using (var t = conn.BeginTransaction())
                {
                    using (var cmd = this.createCommand(customer))
                    {
                        cmd.CommandText = this.createUpdateCustomerSQL();
                        cmd.Connection = conn;
                        cmd.Transaction = t;

                        // An UPDATE that matches no row raises no error, so an unknown id still
                        // goes on to the delete and the commit.
                        await cmd.ExecuteNonQueryAsync();

                        // The same command and transaction are reused, and its parameters are
                        // reset so that only @cusid is left for the delete.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@cusid", customer.Id);
                        // Removes the lnflag rows of type 3 for this customer id. It is part of
                        // the same transaction, so it is kept only if the update is also
                        // committed.
                        cmd.CommandText = @"DELETE FROM lnflag WHERE Type = 3 AND id = @cusid";

                        await cmd.ExecuteNonQueryAsync();

                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the update customer SQL.
        /// </summary>
        /// <returns></returns>
        private string createUpdateCustomerSQL()
        {
            // Only these columns change; credit, tax, discount and other settings written at
            // insert time are left as they are. tStamp is given a new random value from 0 to 9999
            // on every update.
            return @"UPDATE customer SET
                    company = @company,
                    fname = @firstName,
                    lname = @lastName,
                    street = @street,
                    city = @city,
                    province = @province,
                    postal = @postal,
                    custType = @customerType,
                    email = @email,
                    ahtel = @ahtel,
                    htel = @htel,
                    abtel = @abtel,
                    btel = @btel,
                    tStamp = (select cast(rand() * 10000 AS INT))
                    WHERE cusid = @cusid";
        }

        /// <summary>
        /// Creates the customer from dynamic.
        /// </summary>
        /// <param name="customerRequest">The customer request.</param>
        /// <returns></returns>
        public static Customer CreateCustomerFromDynamic(dynamic customerRequest)
        {
            // TStamp is not set here and keeps its default.
            return new Customer
            {
                Id = customerRequest.id.ToString() == String.Empty ? 0 : customerRequest.id,
                BusinessTelephone = customerRequest.businessTelephone,
                City = customerRequest.city,
                Company = customerRequest.company,
                Email = customerRequest.email,
                FirstName = customerRequest.firstName,
                HomeTelephone = customerRequest.homeTelephone,
                LastName = customerRequest.lastName,
                Postal = customerRequest.postal,
                Province = customerRequest.province,
                Street = customerRequest.street,
                CustomerType = customerRequest.customerType,
            };
        }

        /// <summary>
        /// Updates the customer from dynamic.
        /// </summary>
        /// <param name="customerRequest">The customer request.</param>
        /// <param name="customer">The customer.</param>
        /// <exception cref="System.ApplicationException">Invalid Customer Id</exception>
        public static void UpdateCustomerFromDynamic(dynamic customerRequest, Customer customer)
        {
            // The check runs before any field is copied, so a mismatch leaves the customer
            // unchanged. Id and TStamp are never taken from the request.
            if (customer.Id != (int)customerRequest.id)
            {
                throw new ApplicationException("Invalid Customer Id");
            }

            customer.BusinessTelephone = customerRequest.businessTelephone;
            customer.City = customerRequest.city;
            customer.Company = customerRequest.company;
            customer.Email = customerRequest.email;
            customer.FirstName = customerRequest.firstName;
            customer.HomeTelephone = customerRequest.homeTelephone;
            customer.LastName = customerRequest.lastName;
            customer.Postal = customerRequest.postal;
            customer.Province = customerRequest.province;
            customer.Street = customerRequest.street;
            customer.CustomerType = customerRequest.customerType;
        }

        /// <summary>
        /// Increments the customer id counter and returns the new value.
        /// </summary>
        /// <param name="conn">The open connection.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>The next free customer id</returns>
        private async Task<int> getNextId(SqlConnection conn, SqlTransaction transaction)
        {
            using (var cmd = conn.CreateCommand())
            {
                // The counter table is expected to hold a single row. The OUTPUT clause returns
                // the value after the increment, so a counter at 41 yields 42, and a null counter
                // yields 1. With no row, nothing is returned and Convert.ToInt32 turns the null
                // scalar into 0.
                cmd.CommandText = "UPDATE cusid SET cusid=  isnull(cusid, 0) + 1 output inserted.cusid";
                // The command comes from the open connection but must also be enlisted in the
                // caller's transaction, because SqlClient refuses to run a command on a connection
                // that has a pending transaction unless it is enlisted. The row lock from this
                // update is then held until that transaction ends.
                cmd.Transaction = transaction;

                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
        }
    }
}
