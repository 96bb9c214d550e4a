-- Database of the SQL Server stand-in (stubs/): the person-ID functions that SqlHelper wraps
-- every batch in, and the tables and functions that the tests and the example call. A function
-- stands for a stored procedure: rows are its result set, an integer its return status.

CREATE FUNCTION sys_iSetPersonID(LogonUser varchar) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('norvivia.logon_user', LogonUser, false);
END $$;

CREATE FUNCTION sys_iResetPersonID() RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('norvivia.logon_user', '', false);
END $$;

CREATE TABLE notes (
    id serial PRIMARY KEY,
    text varchar NOT NULL,
    logon_user varchar
);

CREATE FUNCTION note_Add(Text varchar) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO notes (text, logon_user) VALUES (note_Add.Text, current_setting('norvivia.logon_user', true));
END $$;

CREATE FUNCTION note_Get(Text varchar) RETURNS TABLE ("Text" varchar, "LogonUser" varchar) LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY SELECT n.text, n.logon_user FROM notes n WHERE n.text = note_Get.Text ORDER BY n.id;
END $$;

CREATE TABLE orders (
    id serial PRIMARY KEY,
    total money NOT NULL,
    customer_name varchar NOT NULL
);

CREATE FUNCTION order_Modify(Order_Total numeric, Order_Customer_Name varchar)
RETURNS TABLE ("Order_Id" int, "Order_Total" money, "Order_Customer_Name" varchar) LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY INSERT INTO orders (total, customer_name) VALUES (Order_Total, Order_Customer_Name)
        RETURNING orders.id, orders.total, orders.customer_name;
END $$;

CREATE FUNCTION order_Select(Order_Id int)
RETURNS TABLE ("Order_Id" int, "Order_Total" money, "Order_Customer_Name" varchar) LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY SELECT o.id, o.total, o.customer_name FROM orders o WHERE o.id = order_Select.Order_Id;
END $$;

CREATE FUNCTION sample_Values(Name varchar, Key uuid)
RETURNS TABLE ("Name" varchar, "Length" int, "Key" uuid, "Missing" varchar) LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY SELECT Name, length(Name), Key, NULL::varchar;
END $$;

CREATE FUNCTION sample_Rows(Count int) RETURNS TABLE ("N" int) LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY SELECT generate_series(1, Count);
END $$;

CREATE FUNCTION sample_Add(A int, B int) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    RETURN A + B;
END $$;

CREATE FUNCTION sample_Fail(Message varchar) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION '%', Message;
END $$;
